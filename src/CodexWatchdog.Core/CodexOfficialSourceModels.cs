using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// Read-only adapters normalize official Codex source observations into this closed vocabulary.
/// The model never carries raw local log text, lock files, paths, reports, or mutable items.
/// </summary>
public enum CodexOfficialSignalKind
{
    /// <summary>
    /// Each kind names the official record type a disposition was read from.
    /// </summary>
    ThreadStatus,
    TurnStatus,
    CodexErrorInfo,
    AppServerTransportError,
}

/// <summary>
/// Official Codex App names a verified lifecycle state or failure category here. A disposition is not a
/// diagnosis, cause conclusion, remote failure-rate claim, automatic-repair authorization, or support request.
/// </summary>
public enum CodexOfficialDisposition
{
    /// <summary>No verified disposition exists for this complete source/value combination.</summary>
    Unsupported,

    /// <summary>A lifecycle state without enough information to classify its cause.</summary>
    LifecycleState,

    /// <summary>Waiting remains plausible until duration and liveness evidence establish a stoppage.</summary>
    LegitimateWait,

    /// <summary>Official record shows current work on the listed thread; not a failure.</summary>
    ActiveWork,

    /// <summary>Official record shows the turn completed; not a current failure category.</summary>
    Completed,

    /// <summary>Official record shows work ended because its target was interrupted.</summary>
    Interrupted,

    /// <summary>Official record shows work ended with an unclassified turn-level failure.</summary>
    TurnFailure,

    /// <summary>Official context-capacity condition affecting every supplied thread.</summary>
    ContextCapacity,

    /// <summary>Official session or thread budget-limit condition affecting every supplied thread.</summary>
    SessionBudgetLimit,

    /// <summary>Official account usage-limit condition affecting every supplied thread.</summary>
    UsageLimit,

    /// <summary>Official remote transport or upstream temporary-failure condition affecting every supplied thread.</summary>
    RemoteTransportFailure,

    /// <summary>Official concurrent-request or state-update conflict affecting every supplied thread.</summary>
    RequestConflict,

    /// <summary>Official model-request denial affecting every supplied thread.</summary>
    RequestInvalid,

    /// <summary>Official authentication failure affecting every supplied thread.</summary>
    AuthenticationFailure,

    /// <summary>Official sandbox failure affecting every supplied thread.</summary>
    SandboxFailure,

    /// <summary>Expected official component or service failure.</summary>
    CodexSystemFailure,

    /// <summary>A non-internal official resource or failure category outside the modeled vocabulary.</summary>
    UnclassifiedFailure,

    /// <summary>Local app-server backpressure or queue-overload observation.</summary>
    AppServerBackpressure,
}
