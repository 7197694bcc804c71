using System.Text.Json.Serialization;
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// Values are ordered from healthy to severe, with Unknown last, so appending a member after
/// Unknown keeps existing numeric values stable.
/// </summary>
public enum HealthStatus
{
    Ok,
    Warning,
    Degraded,
    Critical,
    Unknown,
}

/// <summary>
/// Describes how complete a collector's evidence was, separate from whether the monitored target is
/// healthy.
/// </summary>
public enum CollectorStatus
{
    Ok,
    Partial,
    Stale,
    Blocked,
    Missing,
    Error,
}

public enum FindingSeverity
{
    Info,
    Warning,
    Critical,
}

/// <summary>
/// Ordered from weakest to strongest, so a numeric comparison ranks evidence quality.
/// </summary>
public enum FindingEvidenceQuality
{
    /// <summary>No trustworthy local evidence was available.</summary>
    Missing,
    /// <summary>Useful evidence was observed, but it is not an exact proof of the issue.</summary>
    Observed,
    /// <summary>A source-specific direct signal named and supports this condition.</summary>
    Exact,
}

/// <summary>
/// Unknown is the default value, so an uninitialized result never reads as NotDetected or Resolved.
/// </summary>
public enum ProblemAdjudicationState
{
    /// <summary>No sufficient evidence is available.</summary>
    Unknown,

    /// <summary>The examined evidence does not show a change from normal behavior.</summary>
    NotDetected,

    /// <summary>Evidence was observed, but it alone is not a confirmed problem.</summary>
    Observed,

    /// <summary>Substantial background work is in progress; do not report a confirmed problem solely from this interval.</summary>
    Pending,

    /// <summary>A plausible problem is supported, and suitable supporting or contradicting evidence is still missing.</summary>
    Suspected,

    /// <summary>Exact and at least one high-evidence corroborating source support the named problem.</summary>
    Confirmed,

    /// <summary>Confirmation and diagnosis are explicitly in progress; add no verification evidence.</summary>
    Diagnosing,

    /// <summary>A specifically authorized treatment loop is verifying whether the targeted problem changed.</summary>
    Verifying,

    /// <summary>A later verification pass found exact recovery and no contradiction.</summary>
    Resolved,

    /// <summary>The targeted problem is still present, failed to recover, or newer evidence contradicts the attempted treatment.</summary>
    Unresolved,
}

/// <summary>
/// Tiers rise in strength; Unavailable as the default means an unset tier never counts as positive
/// evidence.
/// </summary>
public enum ProblemEvidenceTier
{
    /// <summary>No positive evidence class is available.</summary>
    Unavailable,

    /// <summary>Aggregated or indirect evidence shows a possible deviation.</summary>
    StatisticalDeviation,

    /// <summary>Exact local evidence shows failure, interruption, or reviewable system impact.</summary>
    ExactSystemImpact,

    /// <summary>A source-specific official record names the same status or error being assessed.</summary>
    OfficialDirect,
}

/// <summary>
/// Contradiction, Exclusion and Recovery weigh against a claim, while Condition, Impact and Context
/// support or frame it.
/// </summary>
public enum ProblemEvidenceRole
{
    /// <summary>Evidence that a problem may be present.</summary>
    Condition,

    /// <summary>Evidence that the selected scope actually affected work or was interrupted.</summary>
    Impact,

    /// <summary>Non-authoritative surrounding behavior that can raise suspicion or reduce certainty.</summary>
    Context,

    /// <summary>Evidence that conflicts with the claim being evaluated.</summary>
    Contradiction,

    /// <summary>A source reports that the named condition is absent.</summary>
    Exclusion,

    /// <summary>Later evidence showing normal progress after a prior condition.</summary>
    Recovery,
}

/// <summary>
/// Each feature can be gated separately; ProductAccessRequiredAction says what the user must do to
/// unlock one.
/// </summary>
public enum ProductFeature
{
    LocalMonitoring,
    HistoricalData,
    DataExport,
    LocalMaintenanceActions,
    ExternalTools,
    BomForCodex,
    BomMethodUpdates,
    MultiDeviceWorkspace,
    WatchdogAlerts,
    CodexThreadMonitoring,
    QueueAutomation,
    LocalRecovery,
    DiagnosticPackaging,
    ForceClosePlanning,
}

public enum ProductAccessRequiredAction
{
    None,
    SignIn,
    Upgrade,
}

/// <summary>
/// States run from least to most usable, and only Ready means the tool can be invoked.
/// </summary>
public enum ToolAvailabilityState
{
    NotInstalled,
    InstalledOff,
    EnabledUnavailable,
    Ready,
}

public enum ToolActionDecision
{
    Ready,
    NeedsConfirmation,
    Blocked,
    /// <summary>Allowed only as a dry run; the guarded action itself is never executed.</summary>
    DryRunOnly,
}

/// <summary>
/// FailedRestored and FailedUnrestored separate a failure that left the prior state intact from one
/// that did not.
/// </summary>
public enum ReversibleActionState
{
    Unknown,
    PreconditionsFailed,
    ActiveTaskConfirmationRequired,
    Succeeded,
    FailedRestored,
    FailedUnrestored,
    RolledBack,
    RollbackFailed,
}

/// <summary>
/// Stable identifiers that may be persisted or compared, so changing a value breaks matching
/// against stored data.
/// </summary>
public static class CwdExternalToolIds
{
    public const string Bom = "bom";
    public const string CodeGraph = "codegraph";
    public const string OpenTun = "opentun";
    public const string Csd = "csd";
    public const string CodexSwitch = "codexswitch";
}

/// <summary>
/// Only UpdateAvailable means a newer package was found; every other value is a reason not to
/// update.
/// </summary>
public enum UpdateDecision
{
    Disabled,
    NoFeedConfigured,
    InvalidManifest,
    NoUpdate,
    LocalCandidateNewer,
    Ignored,
    UnsupportedPlatform,
    UpdateAvailable,
    UpdateError,
    UpdateVerificationFailed,
}

/// <summary>
/// EntitlementRequired sits before the feed checks, so access is decided before any manifest is
/// read.
/// </summary>
public enum RepairMethodPackDecision
{
    Disabled,
    EntitlementRequired,
    NoFeedConfigured,
    InvalidManifest,
    NoUpdate,
    UpdateAvailable,
    Error,
}

public enum RuleEvidenceState
{
    Unavailable,
    NotObserved,
    Observed,
}

public enum MonitoringDataPeriod
{
    Day,
    Week,
    Month,
}

/// <summary>
/// Unavailable is not the default here, because CodexLog is the zero value.
/// </summary>
public enum TokenUsageSource
{
    CodexLog,
    LiveExact,
    LiveObserved,
    CodexSelfReport,
    ChatGptDesktopLog,
    Unavailable,
    /// <summary>
    /// Opaque rollups of automated CWD loops. It is explicitly meter-independent and must never be
    /// combined with a live interface's billable Codex or ChatGPT desktop totals.
    /// </summary>
    CwdAggregate,
    LiveSession,
    RolloutLastTokenUsage,
    RolloutTotalTokenUsage,
    Fallback,
}

public enum TokenUsageConfidence
{
    Unknown,
    Estimated,
    Partial,
    Exact,
}

public enum FeedbackReportKind
{
    Bug,
    Crash,
    Suggestion,
    CodexIssue,
    AppException,
}
/// <summary>
/// Transitional states such as Installing and RollingBack are distinct from their end states, so an
/// interrupted run can be told apart from a finished one.
/// </summary>
public enum CwdBootstrapComponentState
{
    Pending,
    Preparing,
    Installing,
    Installed,
    Verifying,
    Verified,
    Failed,
    RollingBack,
    RolledBack,
    Uninstalling,
    Uninstalled,
    Unknown,
}

/// <summary>
/// NeedsElevation reports that a component needs CwdBootstrapPermission.Elevated and the run cannot
/// complete as a standard user.
/// </summary>
public enum CwdBootstrapRunState
{
    Pending,
    Completed,
    NeedsElevation,
    Failed,
    /// <summary>A failed install whose changes were undone.</summary>
    FailedRolledBack,
    RolledBack,
    Uninstalled,
    Unknown,
}

public enum CwdBootstrapPermission
{
    StandardUser,
    Elevated,
}
public enum CwdFirstRunSetupState
{
    Unknown,
    NeedsConfirmation,
    ChatGptActionRequired,
    CodexNotReady,
    Ready,
    Initialized,
    RolledBack,
    Uninstalled,
    Failed,
    /// <summary>The host cannot run the official desktop app, so setup does not apply.</summary>
    Unsupported,
}

/// <summary>
/// Records where a first-run preference came from, so an installer seed can be told apart from a
/// value the user already saved.
/// </summary>
public enum CwdFirstRunPreferenceSource
{
    Default,
    InstallerSeed,
    ExistingState,
    Unknown,
}

public enum CrossSourceVerificationState
{
    Unknown,
    Partial,
    Verified,
    Conflict,
    /// <summary>Usage is present but too little evidence backs it to verify.</summary>
    Insufficient,
}

public enum CwdPrimaryPage
{
    Overview,
    Performance,
    Diagnostics,
    History,
    Settings,
    Lcopilot,
}

public enum ConversationBoxState
{
    Unknown,
    Pending,
    ResultAvailable,
}

/// <summary>
/// Observing covers the interval before enough samples exist to call the conversation Active or
/// Stalled.
/// </summary>
public enum StalledConversationLivenessState
{
    Unknown,
    Observing,
    Active,
    ResultAvailable,
    Stalled,
}

/// <summary>
/// RecoveredAwaitingResult means a recovery step ran but no result has been observed yet.
/// </summary>
public enum StalledConversationRecoveryState
{
    NotApplicable,
    ResultAvailable,
    Active,
    RecoveredAwaitingResult,
    Unknown,
    Failed,
}

/// <summary>
/// Unavailable means no comparable progress digest existed, which differs from Unchanged.
/// </summary>
public enum ConversationProgressState
{
    Unavailable,
    Advanced,
    Unchanged,
}
