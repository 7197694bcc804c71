/*
 * Immutable positional record, compared by value, that carries the detected platform's kind and
 * monitoring mode, its capability flags, operator guidance text and the Codex-related file system
 * paths.
 */
namespace CodexWatchdog.Core;

public sealed record PlatformEnvironmentEvidence(
    string Kind,
    string MonitoringMode,
    string DisplayName,
    bool IsWsl,
    bool SupportsCodexDesktopHost,
    bool SupportsProcessEnumeration,
    bool SupportsRepairExecution,
    string OperatorGuidance,
    string CodexHomePath,
    string CodexSessionsPath,
    IReadOnlyList<string> CodexAppDataCandidates,
    string ConfigPath,
    string SnapshotHistoryPath,
    string BomLightPath)
{
}
