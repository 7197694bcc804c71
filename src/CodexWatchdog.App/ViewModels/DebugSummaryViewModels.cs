/*
 * Two immutable records turn feedback settings and project scan results into short display
 * strings. The feedback record comes from FromConfig, which merges a FeedbackConfig with queue
 * figures from the caller. The project record is built directly or taken from Empty. Every text
 * property is recomputed from the fields on each read.
 */
using System;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record FeedbackStatusSummaryViewModel(
    bool Enabled,
    bool AutoSubmit,
    string EndpointUrl,
    string QueuePath,
    int PendingCount,
    int SentCount)
{
    /// <summary>
    /// Only the three config flags and URL come from config; the counts are passed through
    /// unchecked.
    /// </summary>
    public static FeedbackStatusSummaryViewModel FromConfig(FeedbackConfig config, string queuePath, int pendingCount, int sentCount)
    {
        return new FeedbackStatusSummaryViewModel(
            config.Enabled,
            config.AutoSubmit,
            config.EndpointUrl,
            queuePath,
            pendingCount,
            sentCount);
    }

    /// <summary>
    /// AutoSubmit is read only when Enabled, so a disabled config always shows "Disabled".
    /// </summary>
    public string StatusText => Enabled
        ? AutoSubmit
            ? "Enabled"
            : "Enabled, manual send"
        : "Disabled";

    /// <summary>
    /// Whitespace-only URLs count as unconfigured.
    /// </summary>
    public string EndpointText => string.IsNullOrWhiteSpace(EndpointUrl)
        ? "No endpoint configured"
        : EndpointUrl;

    public string QueueText => string.IsNullOrWhiteSpace(QueuePath)
        ? "No queue path"
        : QueuePath;

    public string PendingText => $"{PendingCount} pending / {SentCount} sent";
}

public sealed record ProjectPressureSummaryViewModel(
    bool ProjectExists,
    int FileCount,
    int SourceFileCount,
    long SourceBytes,
    bool HasContextMap,
    bool HasFreshContextMap,
    bool CodeGraphAvailable,
    bool CodeGraphHasIndex,
    int HeavyDirectoryCount)
{
    /// <summary>
    /// HeavyDirectoryText ignores ProjectExists; every other text here shows its unavailable
    /// message.
    /// </summary>
    public static ProjectPressureSummaryViewModel Empty { get; } = new(false, 0, 0, 0, false, false, false, false, 0);

    public string FileText => ProjectExists
        ? $"{SourceFileCount:N0} source / {FileCount:N0} files"
        : "Project unavailable";

    public string SourceSizeText => ProjectExists
        ? $"{FormatBytes(SourceBytes)} source"
        : "No project data";

    /// <summary>
    /// Freshness is checked first, so it wins even when HasContextMap is false.
    /// </summary>
    public string ContextMapText => ProjectExists
        ? HasFreshContextMap
            ? "Context map fresh"
            : HasContextMap
                ? "Context map stale"
                : "No context map"
        : "No project data";

    public string CodeGraphText => ProjectExists
        ? CodeGraphHasIndex
            ? "CodeGraph index ready"
            : CodeGraphAvailable
                ? "CodeGraph available"
                : "CodeGraph unavailable"
        : "No project data";

    /// <summary>
    /// Negative counts fall into the first arm.
    /// </summary>
    public string HeavyDirectoryText => HeavyDirectoryCount switch
    {
        <= 0 => "No heavy dirs skipped",
        1 => "1 heavy dir skipped",
        _ => $"{HeavyDirectoryCount:N0} heavy dirs skipped"
    };

    /// <summary>
    /// Uses 1024-based thresholds. 1572864 gives "1.5 MB". KB uses Math.Round's default to-even
    /// rounding: 2560 bytes is 2.5, shown as "2 KB". Negative values reach the bytes branch.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return $"{bytes / 1024d / 1024d / 1024d:0.##} GB";
        }

        if (bytes >= 1024L * 1024L)
        {
            return $"{bytes / 1024d / 1024d:0.##} MB";
        }

        if (bytes >= 1024L)
        {
            return $"{Math.Round(bytes / 1024d):N0} KB";
        }

        return $"{bytes:N0} B";
    }
}
