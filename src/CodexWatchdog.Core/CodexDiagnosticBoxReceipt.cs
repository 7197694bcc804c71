/*
 * Immutable records that carry each step of a diagnostic handoff: resolving a route target,
 * dispatching and receiving, the inputs a verification needs, and the session kept once a handoff
 * starts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public sealed record CodexDiagnosticRouteResolution(
    bool Available,
    string Reason,
    CodexDiagnosticRouteTarget? Target
);

public sealed record CodexDiagnosticDispatchResult(
    bool Accepted,
    bool Delivered,
    int StatusCode,
    string Reason
);

public sealed record CodexDiagnosticReceiveResult(
    bool Pending,
    int StatusCode,
    string Reason,
    string? Body
);

public sealed record CodexDiagnosticVerificationRequest(
    string ProblemId,
    string RuleVersion,
    DateTimeOffset MinimumEvaluatedAt,
    IReadOnlyList<string> OriginalEvidenceIds,
    CwdDiagnosticBoxReceipt Receipt
);

/// <summary>
/// Bundles the package, artifact, target and request with the moment the handoff was accepted.
/// </summary>
public sealed record CodexDiagnosticHandoffSession(
    CodexDiagnosticPackage Package,
    CodexDiagnosticArtifact Artifact,
    CodexDiagnosticRouteTarget Target,
    CwdDiagnosticBoxRequest Request,
    DateTimeOffset AcceptedAt
);

/// <summary>
/// Artifact and Session are nullable, so a result can hold only a state and reason.
/// </summary>
public sealed record CodexDiagnosticStartResult(
    CodexDiagnosticHandoffState State,
    string Reason,
    CodexDiagnosticArtifact? Artifact,
    CodexDiagnosticHandoffSession? Session
);
