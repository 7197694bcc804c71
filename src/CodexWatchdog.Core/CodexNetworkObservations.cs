namespace CodexWatchdog.Core;

/// <summary>Sanitized Codex endpoint or WebSocket observation.</summary>
public sealed record CodexNetworkObservation(string EndpointId, string Host, CodexNetworkRouteKind Route, CodexNetworkProbeOutcome Outcome, int? HttpStatusCode, DateTimeOffset ObservedAt);

/// <summary>Versioned collection of observations.</summary>
public sealed record CodexNetworkObservationSet(string SchemaVersion, DateTimeOffset CollectedAt, CodexNetworkObservation[] Items);
