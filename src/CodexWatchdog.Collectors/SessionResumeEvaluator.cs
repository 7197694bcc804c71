/*
 * Compares the providers attached to indexed session threads with those the current configuration
 * declares, and reports drift as findings. Evaluate builds the configured provider set, then flags
 * SQLite thread providers absent from it. It scores that finding's confidence and severity using
 * resume-related log keyword counts from CountResumeLogSignals. It separately flags JSONL session
 * records that outnumber SQLite thread rows. Every evidence fact is a plain count from CountFact,
 * and either, both or neither finding may be returned.
 */
using System.Globalization;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class SessionResumeEvaluator
{
    /// <summary>
    /// Matched case-insensitively against whole diagnostic keyword names, not against substrings of
    /// log text.
    /// </summary>
    private static readonly string[] ResumeLogSignals =
    {
        "model provider",
        "thread/resume",
        "unknown conversation",
        "failed to load configuration"
    };

    public static IReadOnlyList<Finding> Evaluate(
        CodexSessionResumeEvidence evidence,
        CodexConfigurationEvidence? configuration,
        CodexOperationalDiagnosticsEvidence? diagnostics)
    {
        // Without a state database or an existing configuration nothing is compared, and no
        // finding of either kind is returned.
        if (!evidence.Exists || !evidence.HasStateDatabase || configuration is null || !configuration.Exists)
        {
            return Array.Empty<Finding>();
        }

        var configuredProviders = new HashSet<string>(configuration.ModelProviderNames, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(configuration.DefaultModelProvider))
        {
            configuredProviders.Add(configuration.DefaultModelProvider);
        }

        // An empty provider set also suppresses the visibility-gap check below, because this
        // returns before it.
        if (configuredProviders.Count == 0)
        {
            return Array.Empty<Finding>();
        }

        // Providers with no threads and the "(empty)" placeholder are skipped. The rest are
        // ordered by thread count descending, then by name, so the message lists the largest
        // first.
        var missingProviders = evidence.SqliteProviderCounts
            .Where(provider => provider.ThreadCount > 0 &&
                               !string.Equals(provider.Provider, "(empty)", StringComparison.OrdinalIgnoreCase) &&
                               !configuredProviders.Contains(provider.Provider))
            .OrderByDescending(static provider => provider.ThreadCount)
            .ThenBy(static provider => provider.Provider, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var findings = new List<Finding>();
        if (missingProviders.Length > 0)
        {
            var resumeSignalCount = CountResumeLogSignals(diagnostics);
            var jsonlProviderExists = evidence.JsonlProviderCounts.Any(provider =>
                configuredProviders.Contains(provider.Provider) && provider.ThreadCount > 0);
            var missingThreadCount = missingProviders.Sum(static provider => provider.ThreadCount);
            var missingNames = string.Join(", ", missingProviders.Select(static provider => provider.Provider));
            // Log signals weigh more than JSONL agreement. Signals plus a configured provider in
            // JSONL give 0.95, signals alone give 0.88, JSONL alone gives 0.84, and neither gives
            // 0.78.
            var confidence = resumeSignalCount > 0
                ? (jsonlProviderExists ? 0.95 : 0.88)
                : (jsonlProviderExists ? 0.84 : 0.78);
            // Any resume log signal makes this Critical, otherwise Warning. The thread count uses
            // current-culture N0 grouping, so 1234 shows as 1,234 under en-US.
            findings.Add(new Finding(
                "F_SESSION_PROVIDER_INDEX_DRIFT",
                "Session resume provider index drift",
                resumeSignalCount > 0 ? FindingSeverity.Critical : FindingSeverity.Warning,
                "session_resume",
                confidence,
                $"{missingThreadCount:N0} SQLite thread(s) reference provider(s) missing from current config: {missingNames}. thread/list and thread/read may still work while thread/resume fails; back up state_5.sqlite before repair.")
            {
                Evidence = new[]
                {
                    CountFact("ev.resume.sqlite_thread_count", "codex.session_resume", "sqlite_thread_count", evidence.SqliteThreadCount),
                    CountFact("ev.resume.missing_provider_count", "codex.session_resume", "missing_provider_count", missingProviders.Length),
                    CountFact("ev.config.provider_count", "codex.configuration", "configured_provider_count", configuredProviders.Count),
                    CountFact("ev.diagnostics.resume_signal_count", "codex.operational_diagnostics", "resume_signal_count", resumeSignalCount)
                }
            });
        }

        // Positive only when JSONL holds more session meta records than SQLite rows: 120 against
        // 100 gives a gap of 20, and an equal or larger SQLite count yields no finding.
        var visibilityGap = evidence.JsonlSessionMetaCount - evidence.SqliteThreadCount;
        if (visibilityGap > 0 && evidence.JsonlSessionMetaCount > 0)
        {
            // Confidence drops from 0.8 to 0.72 when provider drift was also found in this same
            // call.
            findings.Add(new Finding(
                "F_SESSION_VISIBILITY_INDEX_GAP",
                "Session visibility index gap",
                FindingSeverity.Warning,
                "session_visibility",
                missingProviders.Length > 0 ? 0.72 : 0.8,
                $"{visibilityGap:N0} more JSONL session meta record(s) than SQLite thread index row(s). This can make project conversations disappear even when session files still exist; do not rewrite JSONL or mtimes before proving the index layer is at fault.")
            {
                Evidence = new[]
                {
                    CountFact("ev.resume.sqlite_thread_count", "codex.session_resume", "sqlite_thread_count", evidence.SqliteThreadCount),
                    CountFact("ev.resume.jsonl_session_meta_count", "codex.session_resume", "jsonl_session_meta_count", evidence.JsonlSessionMetaCount),
                    CountFact("ev.resume.visibility_gap", "codex.session_resume", "visibility_gap", visibilityGap)
                }
            });
        }

        return findings;
    }

    private static int CountResumeLogSignals(CodexOperationalDiagnosticsEvidence? diagnostics)
    {
        if (diagnostics is null)
        {
            return 0;
        }

        // When a recent window exists only its counts are used, so older log noise cannot raise
        // severity; otherwise all-time counts apply.
        var counts = diagnostics.RecentWindowStartedAt.HasValue
            ? diagnostics.RecentKeywordCounts
            : diagnostics.KeywordCounts;
        // Each matching keyword entry adds its count, so duplicate entries for one keyword are
        // summed.
        return counts
            .Where(count => ResumeLogSignals.Contains(count.Keyword, StringComparer.OrdinalIgnoreCase))
            .Sum(static count => count.Count);
    }

    /// <summary>
    /// Count facts carry no observation time and are marked as exact metadata in the invariant
    /// culture.
    /// </summary>
    private static FindingEvidenceFact CountFact(string evidenceId, string sourceId, string field, int value)
    {
        return new FindingEvidenceFact(
            evidenceId,
            sourceId,
            field,
            value.ToString(CultureInfo.InvariantCulture),
            "count",
            null,
            FindingEvidenceQuality.Exact,
            "metadata_only");
    }
}
