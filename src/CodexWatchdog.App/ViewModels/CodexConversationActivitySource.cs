/*
 * Builds one conversation activity sample for a recovery round by checking that the recovery
 * context and the desktop target agree, collecting Codex process evidence through a new collector
 * over the snapshot source, and locating the single rollout file for the target's thread under the
 * sessions folder. The rollout lookup keeps the path last found for a thread in fields shared
 * across calls and guarded by one lock, so repeated captures for the same thread skip the
 * directory search while the file still exists. The sample carries fingerprints of the target and
 * thread ids rather than the raw ids.
 */
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Rebuilds bounded conversation activity evidence strictly from the requested
/// target/thread.
/// </summary>
public sealed partial class CodexConversationActivitySource : IConversationActivitySource
{
    private readonly IProcessSnapshotSource _processSource;
    private readonly string _sessionsRoot;
    /// <summary>
    /// Guards the cached thread id and path so they are always read and replaced together.
    /// </summary>
    private readonly object _cacheGate = new();
    /// <summary>
    /// Stays empty until a search finds exactly one match, and is reset to empty before every new
    /// search.
    /// </summary>
    private string _cachedThreadId = "";
    private string _cachedRolloutPath = "";

    public CodexConversationActivitySource(
        string codexHomePath,
        IProcessSnapshotSource processSource)
    {
        _processSource = processSource;
        // The home path is resolved to a full path once, at construction, so a relative path is
        // fixed against the current directory at that moment.
        _sessionsRoot = Path.Combine(
            Path.GetFullPath(codexHomePath), "sessions");
    }

    public async Task<ConversationActivitySample> CaptureAsync(
        ConversationRecoveryContext context,
        ChatGptDesktopTargetMetadata target,
        ConversationBoxState boxState,
        DateTimeOffset observedAt,
        CancellationToken cancellationToken)
    {
        // Validation runs first, so a mismatched context and target throw before any process or
        // file work.
        ValidateCorrelation(context, target);
        var processCollector = new CodexProcessCollector(_processSource);
        CollectorOutput<CodexProcessEvidence> processOutput =
            await processCollector.CollectAsync(cancellationToken);
        RolloutMetadata rollout = FindExactRollout(target.ThreadId);
        DateTimeOffset sampledAt = DateTimeOffset.UtcNow;

        // The timestamp is the later of the clock and observedAt, so a sample never predates its
        // observation; if observedAt is 3 s ahead of the clock, observedAt is used.
        return new ConversationActivitySample(
            context.LoopId,
            context.RoundId,
            ConversationFingerprint.Create(target.TargetId),
            ConversationFingerprint.Create(target.ThreadId),
            sampledAt > observedAt ? sampledAt : observedAt,
            context.PendingSince,
            boxState,
            processOutput.Evidence.SupportedHostCount > 0,
            processOutput.Evidence.SupportedAppServerCount > 0,
            rollout.Found,
            rollout.Length,
            rollout.LastWriteUtc);
    }

    /// <summary>
    /// The rollout whose file name ends with the thread id; none or more than one counts as
    /// missing. The path found for a thread is kept until the thread changes or the file goes.
    /// </summary>
    private RolloutMetadata FindExactRollout(string threadId)
    {
        lock (_cacheGate)
        {
            // A cache hit needs the same thread id, compared case-insensitively, and a file that
            // still exists at the cached path.
            if (string.Equals(_cachedThreadId, threadId, StringComparison.OrdinalIgnoreCase)
                && File.Exists(_cachedRolloutPath))
                return ReadMetadata(_cachedRolloutPath);
            // Clearing before the search means a failed or ambiguous search leaves nothing stale
            // behind.
            _cachedThreadId = "";
            _cachedRolloutPath = "";
            if (!Directory.Exists(_sessionsRoot))
                return RolloutMetadata.Missing;
            // Only names ending in "-" plus the thread id match; Take(2) stops enumerating as soon
            // as a second match proves the thread ambiguous.
            var matches = Directory.EnumerateFiles(_sessionsRoot, "rollout-*.jsonl", SearchOption.AllDirectories)
                .Where(path => Path.GetFileNameWithoutExtension(path)
                    .EndsWith("-" + threadId, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            // Zero matches and two matches both count as missing and cache nothing, so the next
            // call searches again.
            if (matches.Length != 1)
                return RolloutMetadata.Missing;
            _cachedThreadId = threadId;
            _cachedRolloutPath = matches[0];
            return ReadMetadata(matches[0]);
        }
    }

    private static RolloutMetadata ReadMetadata(string path)
    {
        var file = new FileInfo(path);
        // If the file was deleted since it was found, Exists is false and the result is Missing.
        file.Refresh();
        return file.Exists
            ? new RolloutMetadata(
                true,
                file.Length,
                new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero))
            : RolloutMetadata.Missing;
    }

    private static void ValidateCorrelation(
        ConversationRecoveryContext context,
        ChatGptDesktopTargetMetadata target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        var expectedUri = "codex://threads/" + target.ThreadId;
        // All four must hold: same target id, the desktop Windows target kind, a thread id in
        // hyphenated GUID form, and a desktop URI built from that thread id.
        if (!string.Equals(context.TargetId, target.TargetId, StringComparison.Ordinal) ||
            !string.Equals(target.TargetKind, "chatgpt_desktop_win", StringComparison.Ordinal) ||
            !Guid.TryParseExact(target.ThreadId, "D", out _) ||
            !string.Equals(target.DesktopUri, expectedUri, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Conversation recovery target correlation is invalid.");
        }
    }

    private sealed record RolloutMetadata(
        bool Found,
        long Length,
        DateTimeOffset LastWriteUtc)
    {
        /// <summary>
        /// Missing reports zero length and the Unix epoch as its write time.
        /// </summary>
        public static RolloutMetadata Missing { get; } = new(
            false,
            0,
            DateTimeOffset.UnixEpoch);
    }
}
