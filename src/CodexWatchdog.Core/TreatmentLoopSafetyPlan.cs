using System.Collections.Generic;

namespace CodexWatchdog.Core;

/// <summary>
/// Action boundary for CWD treatment.
/// </summary>
public sealed record TreatmentLoopSafetyPlan(
    IReadOnlyList<string> SafeMethodIds,
    IReadOnlyList<string> DeferredMethodIds);
