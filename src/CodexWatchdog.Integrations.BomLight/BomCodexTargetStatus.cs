/*
 * Holds the outcome of a target lookup: reachability, the kinds of target found, the target id and
 * the reason.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Integrations.BomLight;

public sealed record BomCodexTargetStatus(
    bool Reachable,
    bool HasDesktopTarget,
    bool HasOnlyVsCodeTargets,
    string TargetId,
    string Reason);
