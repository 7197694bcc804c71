/*
 * Classifies legacy artifacts by kind and by whether they are readable, kept dormant or
 * unsupported.
 */
namespace CodexWatchdog.Core;

public enum CwdLegacyArtifactKind
{
    Configuration,
    SnapshotHistory,
    FeedbackQueue,
    ActionHistory,
    TreatmentLoop,
    LightweightHandoff,
    ArchiveProposal,
    Unknown,
    ActiveExecution,
    JudgmentEvent,
    JudgmentRecovery,
}

public enum CwdLegacyArtifactDisposition
{
    Readable,
    PreservedDormant,
    Unsupported,
}
