/*
 * Renders an evidence snapshot and an overall status into a Markdown health report returned as one
 * string. Write emits the header and the collector and finding lists. It then adds six optional
 * sections in a fixed order, each written by a helper that returns without output when its
 * evidence is null. It ends with a token-usage summary. Small formatters turn blank text into
 * "none", negative counts into "unknown" and ratios into one-decimal percentages in invariant
 * culture.
 */
using System.Text;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class MarkdownReportWriter
{
    /// <summary>
    /// Reads snapshot.Findings.Length and snapshot.SessionLedger.Length directly, so both arrays
    /// must be non-null; overallStatus is written verbatim.
    /// </summary>
    public static string Write(EvidenceSnapshot snapshot, string overallStatus)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Codex Health Report");
        builder.AppendLine();
        builder.AppendLine($"- Overall Status: {overallStatus}");
        builder.AppendLine($"- Collect Mode: {snapshot.CollectMode}");
        builder.AppendLine($"- Snapshot: {snapshot.SnapshotId}");
        builder.AppendLine();
        builder.AppendLine("## Data Sources");
        foreach (var collector in snapshot.CollectorResults)
        {
            // One line per collector, in snapshot order, giving its status and evidence count.
            builder.AppendLine($"- {collector.CollectorId}: {collector.Status} ({collector.EvidenceCount} evidence)");
        }
        builder.AppendLine();
        builder.AppendLine("## Findings");
        if (snapshot.Findings.Length == 0)
        {
            // An empty findings array becomes a single "- none" line, so the heading is never left
            // without a body.
            builder.AppendLine("- none");
        }
        else
        {
            foreach (var finding in snapshot.Findings)
            {
                builder.AppendLine($"- {finding.FindingId}: {finding.Title} [{finding.Severity}]");
            }
        }

        // Each helper writes its own leading blank line, so a skipped section leaves no extra
        // spacing; reordering these calls reorders the report.
        AppendPlatformEnvironment(builder, snapshot.PlatformEnvironment);
        AppendSessionResume(builder, snapshot.SessionResume);
        AppendWslHostBridge(builder, snapshot.WslHostBridge);
        AppendVoiceInput(builder, snapshot.VoiceInput);
        AppendDataConfidence(builder, snapshot.DataConfidence);
        AppendProbeRegistry(builder, snapshot.ProbeRegistry);

        builder.AppendLine();
        builder.AppendLine("## Token Usage");
        // With no sessions the report ends here, which also keeps First() below from throwing on
        // an empty ledger.
        if (snapshot.SessionLedger.Length == 0)
        {
            builder.AppendLine("- none");
            return builder.ToString();
        }

        // Totals start from TokenUsage.Zero and fold in each session with TokenUsage.Add.
        var total = snapshot.SessionLedger
            .Select(session => session.TotalUsage)
            .Aggregate(TokenUsage.Zero, TokenUsage.Add);
        // The top session has the most total tokens; OrderByDescending is stable, so on a tie the
        // earlier ledger entry wins.
        var top = snapshot.SessionLedger.OrderByDescending(session => session.TotalUsage.TotalTokens).First();
        builder.AppendLine($"- Sessions: {snapshot.SessionLedger.Length}");
        builder.AppendLine($"- Total Tokens: {total.TotalTokens}");
        builder.AppendLine($"- Input/Cached/Output/Reasoning: {total.InputTokens}/{total.CachedInputTokens}/{total.OutputTokens}/{total.ReasoningOutputTokens}");
        builder.AppendLine($"- Top Session: {top.SessionId}");
        // The cache hit ratio and confidence shown belong to the top session only, not to the
        // summed totals.
        builder.AppendLine($"- Cache Hit Ratio: {Percent(top.CacheHitRatio)}");
        builder.AppendLine($"- Source: CodexLog / {top.Confidence}");
        return builder.ToString();
    }

    private static void AppendPlatformEnvironment(StringBuilder builder, PlatformEnvironmentEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Platform Environment");
        builder.AppendLine($"- Kind: {BlankToNone(evidence.Kind)}");
        builder.AppendLine($"- Monitoring Mode: {BlankToNone(evidence.MonitoringMode)}");
        // The three capability flags render as bool text, True or False.
        builder.AppendLine($"- Desktop Host: {evidence.SupportsCodexDesktopHost}");
        builder.AppendLine($"- Process Enumeration: {evidence.SupportsProcessEnumeration}");
        builder.AppendLine($"- Repair Execution: {evidence.SupportsRepairExecution}");
        // Only the number of AppData candidates is written, not their paths.
        builder.AppendLine($"- AppData Candidates: {evidence.CodexAppDataCandidates.Count}");
        builder.AppendLine($"- Guidance: {BlankToNone(evidence.OperatorGuidance)}");
        builder.AppendLine("- Boundary: Platform evidence is metadata-only; no raw prompts, responses, secrets, cookies, or tokens.");
    }

    private static void AppendWslHostBridge(StringBuilder builder, WslHostBridgeEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## WSL Host Bridge");
        builder.AppendLine($"- State: {evidence.State}");
        // SafePathText only replaces a blank path with "none"; a non-blank directory is written as
        // given.
        builder.AppendLine($"- Bridge Directory: {SafePathText(evidence.BridgeDirectory)}");
        builder.AppendLine($"- Host: {BlankToNone(evidence.HostPlatformKind)} / {BlankToNone(evidence.HostMonitoringMode)}");
        builder.AppendLine($"- Host Snapshot: {BlankToNone(evidence.HostSnapshotId)}");
        builder.AppendLine($"- Host Status: {BlankToNone(evidence.HostOverallStatus)}");
        builder.AppendLine($"- Host Collectors/Findings: {evidence.HostCollectorCount}/{evidence.HostFindingCount}");
        builder.AppendLine($"- Target: {BlankToNone(evidence.TargetId)}");
        builder.AppendLine($"- Dry-run repair: {evidence.SupportsDryRunRepair}");
        builder.AppendLine($"- Visible delivery: {evidence.SupportsVisibleDelivery}");
        builder.AppendLine("- Boundary: Metadata-only bridge status; no raw prompts, responses, logs, secrets, cookies, or tokens.");
    }

    private static void AppendDataConfidence(StringBuilder builder, DataConfidenceEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Data Confidence");
        builder.AppendLine($"- Signals: {evidence.SignalCount}");
        builder.AppendLine($"- Exact/Observed/Inferred/Missing: {evidence.ExactCount}/{evidence.ObservedCount}/{evidence.InferredCount}/{evidence.MissingCount}");
        // At most the first eight signals are listed, each with its confidence and privacy
        // boundary.
        foreach (var signal in evidence.Signals.Take(8))
        {
            builder.AppendLine($"- {signal.SignalId}: {signal.Confidence} ({signal.PrivacyBoundary})");
        }
    }

    private static void AppendProbeRegistry(StringBuilder builder, ProbeRegistryEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Probe Registry");
        builder.AppendLine($"- Probes: {evidence.Probes.Count}");
        builder.AppendLine($"- Active by default: {evidence.ActiveProbeCount}");
        builder.AppendLine($"- Owner approval required: {evidence.OwnerApprovalRequiredCount}");
        builder.AppendLine("- Boundary: metadata-only probes; no raw prompts, responses, secrets, cookies, or tokens are collected.");
    }

    private static void AppendVoiceInput(StringBuilder builder, CodexVoiceInputEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Codex Voice Input");
        builder.AppendLine($"- Supported Platform: {evidence.IsSupportedPlatform}");
        builder.AppendLine($"- Global Microphone Access: {BlankToNone(evidence.GlobalMicrophoneAccess)}");
        builder.AppendLine($"- Desktop App Microphone Access: {BlankToNone(evidence.DesktopAppMicrophoneAccess)}");
        builder.AppendLine($"- Codex App Microphone Access: {BlankToNone(evidence.CodexAppMicrophoneAccess)}");
        builder.AppendLine($"- Last Codex Microphone Use: {BlankToNone(evidence.CodexAppLastMicrophoneUsedAt)}");
        // Both device counts go through FormatCount, so a negative count prints as "unknown".
        builder.AppendLine($"- Capture Devices: {FormatCount(evidence.CaptureDeviceCount)}");
        builder.AppendLine($"- Active Capture Devices: {FormatCount(evidence.ActiveCaptureDeviceCount)}");
        builder.AppendLine($"- Codex Package: {BlankToNone(evidence.CodexPackageName)} {BlankToNone(evidence.CodexPackageVersion)}");
        builder.AppendLine($"- Codex Package Installed At: {BlankToNone(evidence.CodexPackageInstalledAt)}");
        builder.AppendLine($"- Codex Package Microphone Capability: {BlankToNone(evidence.CodexPackageMicrophoneCapability)}");
        builder.AppendLine($"- Codex Package Capabilities: {BlankToNone(evidence.CodexPackageCapabilitySummary)}");
        builder.AppendLine($"- Suggested Cause: {BlankToNone(evidence.SuggestedCause)}");
        builder.AppendLine($"- Recommended Fix: {BlankToNone(evidence.RecommendedFix)}");
        builder.AppendLine("- Boundary: system microphone metadata only; no audio is recorded.");
    }

    private static void AppendSessionResume(StringBuilder builder, CodexSessionResumeEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Session Resume");
        // Only database presence, thread count and per-provider totals are written, with no thread
        // ids.
        builder.AppendLine($"- SQLite State DB: {(evidence.HasStateDatabase ? "present" : "missing")}");
        builder.AppendLine($"- SQLite Thread Count: {evidence.SqliteThreadCount}");
        builder.AppendLine($"- SQLite Providers: {FormatProviderCounts(evidence.SqliteProviderCounts)}");
        builder.AppendLine($"- JSONL Meta Providers: {FormatProviderCounts(evidence.JsonlProviderCounts)}");
        builder.AppendLine("- Safety: No raw conversation text or thread ids are included.");
    }

    private static string FormatProviderCounts(IReadOnlyList<ProviderIndexCount> providers)
    {
        if (providers.Count == 0)
        {
            return "none";
        }

        // Providers are joined as "name:count" pairs, for example two providers give "a:3, b:1";
        // an empty list gives "none".
        return string.Join(", ", providers.Select(provider => $"{provider.Provider}:{provider.ThreadCount}"));
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes "none"; anything else passes through unchanged.
    /// </summary>
    private static string BlankToNone(string? value)
        => string.IsNullOrWhiteSpace(value) ? "none" : value;

    /// <summary>
    /// Scales a fraction to a percentage with one decimal, so 0.4567 gives "45.7%" whatever the
    /// current culture.
    /// </summary>
    private static string Percent(double value) => (value * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A negative count stands for an unknown value; zero and above print as invariant-culture
    /// digits.
    /// </summary>
    private static string FormatCount(int count)
        => count < 0
            ? "unknown"
            : count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string SafePathText(string? path)
        => string.IsNullOrWhiteSpace(path) ? "none" : path;
}
