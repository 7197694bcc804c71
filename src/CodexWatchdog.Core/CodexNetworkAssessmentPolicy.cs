/*
 * Turns one batch of network probe results into a readiness verdict for reaching the chatgpt and
 * openai_api hosts. Evaluate first runs Valid over the whole batch, and any failed check yields
 * Unknown rather than a partial verdict. Valid evidence is then ranked by the first match: a
 * usable chatgpt response, a usable openai_api response, no HTTP response at all, or only unusable
 * responses. Assessment derives the handoff flag and next lane from the readiness alone, so every
 * result other than Ready blocks handoff and points to the offline inspection lane.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// BlocksDiagnosticHandoff and NextLane are filled from Readiness by Assessment, and EvaluatedAt is
/// the now passed to Evaluate, not the time the evidence was collected.
/// </summary>
public sealed record CodexNetworkHealthAssessment(
    CodexNetworkReadiness Readiness,
    string Reason,
    bool BlocksDiagnosticHandoff,
    string NextLane,
    CodexNetworkObservationSet Evidence,
    DateTimeOffset EvaluatedAt);

public static class CodexNetworkAssessmentPolicy
{
    public const string SchemaVersion = "cwd.codex-network.v1";
    /// <summary>
    /// Evidence older than two minutes makes the whole batch invalid, whether the age is on the
    /// batch or on any single item.
    /// </summary>
    public static readonly TimeSpan MaxEvidenceAge = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Timestamps may run up to five seconds ahead of now, which allows for small clock skew.
    /// </summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Maps each endpoint id to the exact host its items must report; the keys also produce the
    /// expected endpoint and route pairs in Valid.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RequiredEndpoints =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["chatgpt"] = "chatgpt.com",
            ["openai_api"] = "api.openai.com"
        };

    public static CodexNetworkHealthAssessment Evaluate(
        CodexNetworkObservationSet evidence,
        DateTimeOffset now)
    {
        if (!Valid(evidence, now))
        {
            // A null batch is replaced by an empty one stamped with now, so the returned
            // assessment still carries evidence.
            return Assessment(
                CodexNetworkReadiness.Unknown,
                "codex_network_evidence_unknown",
                evidence ?? new CodexNetworkObservationSet(SchemaVersion, now, []),
                now);
        }

        if (evidence.Items.Any(item =>
            string.Equals(item.EndpointId, "chatgpt", StringComparison.Ordinal) &&
            UsableHttpResponse(item)))
        {
            return Assessment(
                CodexNetworkReadiness.Ready,
                "codex_network_ready",
                evidence,
                now);
        }

        if (evidence.Items.Any(item =>
            string.Equals(item.EndpointId, "openai_api", StringComparison.Ordinal) &&
            UsableHttpResponse(item)))
        {
            return Assessment(
                CodexNetworkReadiness.Degraded,
                "codex_network_chatgpt_route_unavailable",
                evidence,
                now);
        }

        // Reached only when neither endpoint gave a usable response; if no item got any HTTP
        // response at all, the route itself is treated as unavailable.
        if (!evidence.Items.Any(item => item.Outcome == CodexNetworkProbeOutcome.HttpResponse))
        {
            return Assessment(
                CodexNetworkReadiness.CodexRouteUnavailable,
                "codex_network_route_unavailable",
                evidence,
                now);
        }

        // Some endpoint answered, but only with statuses that UsableHttpResponse rejects, such as
        // 500 or 407.
        return Assessment(
            CodexNetworkReadiness.Degraded,
            "codex_network_endpoint_response_unusable",
            evidence,
            now);
    }

    private static bool Valid(
        CodexNetworkObservationSet? evidence,
        DateTimeOffset now)
    {
        // The fixed count of four, with the set check below, passes only when each of the two
        // endpoints appears exactly once per route kind.
        if (evidence == null ||
            !string.Equals(evidence.SchemaVersion, SchemaVersion, StringComparison.Ordinal) ||
            evidence.CollectedAt == default ||
            evidence.CollectedAt > now + FutureTolerance ||
            now - evidence.CollectedAt > MaxEvidenceAge ||
            evidence.Items == null ||
            evidence.Items.Length != 4 ||
            evidence.Items.Any(item => item == null))
        {
            return false;
        }

        var expected = RequiredEndpoints.Keys
            .SelectMany(endpoint => Enum.GetValues<CodexNetworkRouteKind>()
                .Select(route => (Endpoint: endpoint, Route: route)))
            .ToHashSet();
        var actual = evidence.Items
            .Select(item => (item.EndpointId, item.Route))
            .ToArray();
        // Duplicates are rejected separately because the set comparison alone would ignore a
        // repeated endpoint and route pair.
        if (actual.Distinct().Count() != actual.Length ||
            !actual.ToHashSet().SetEquals(expected))
        {
            return false;
        }

        // Host names are compared case-sensitively, and an HTTP response must carry a status from
        // 100 to 599 while every other outcome must carry none.
        return evidence.Items.All(item =>
            RequiredEndpoints.TryGetValue(item.EndpointId, out var host) &&
            string.Equals(item.Host, host, StringComparison.Ordinal) &&
            Enum.IsDefined(item.Route) &&
            Enum.IsDefined(item.Outcome) &&
            item.Outcome != CodexNetworkProbeOutcome.Unknown &&
            item.ObservedAt != default &&
            item.ObservedAt <= now + FutureTolerance &&
            now - item.ObservedAt <= MaxEvidenceAge &&
            ((item.Outcome == CodexNetworkProbeOutcome.HttpResponse &&
              item.HttpStatusCode is >= 100 and <= 599) ||
             (item.Outcome != CodexNetworkProbeOutcome.HttpResponse &&
              item.HttpStatusCode == null)));
    }

    private static CodexNetworkHealthAssessment Assessment(
        CodexNetworkReadiness readiness,
        string reason,
        CodexNetworkObservationSet evidence,
        DateTimeOffset now) =>
        new(
            readiness,
            reason,
            readiness != CodexNetworkReadiness.Ready,
            readiness == CodexNetworkReadiness.Ready ? "" : "cnd_offline_inspection",
            evidence,
            now);

    /// <summary>
    /// Pattern precedence groups this as 100 to 399, or one of 401, 403, 404 and 405, statuses that
    /// show the host was reached and answered; for example, 302 or 403 counts, while 402, 429 or
    /// 503 do not.
    /// </summary>
    private static bool UsableHttpResponse(CodexNetworkObservation observation) =>
        observation.Outcome == CodexNetworkProbeOutcome.HttpResponse &&
        observation.HttpStatusCode is >= 100 and < 400 or 401 or 403 or 404 or 405;
}
