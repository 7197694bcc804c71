/*
 * Measures Codex token use that appears in rollout-*.jsonl session logs while the meter runs, by
 * tailing every such file under a sessions folder. StartAsync skips all existing content by moving
 * each file's offset to its end, then reads a tail of the most recently written file only to learn
 * its last cumulative total, sequence and model, and reports nothing from it. Each PollAsync reads
 * the bytes added since the saved offset, turns token_count lines into ledger entries whose deltas
 * come from differences between cumulative totals, and returns them summed together with any
 * warnings. Per-file state lives in one dictionary keyed by path that both calls mutate without
 * locking, so StartAsync is expected to run before polling.
 */
using System.Text;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class LiveTokenMeter
{
    /// <summary>
    /// Size of the tail read to seed a baseline, 262,144 bytes; a baseline scan of a larger file
    /// starts at length minus this and may begin mid-line, and such a fragment fails to parse and
    /// is skipped.
    /// </summary>
    private const int BaselineTailBytes = 256 * 1024;
    private readonly string _sessionsPath;
    /// <summary>
    /// Per-file read position and last seen totals, keyed by full path; case is ignored, so one
    /// file reached with different casing shares a single entry.
    /// </summary>
    private readonly Dictionary<string, LiveSessionState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Warnings raised during StartAsync, held until the next PollAsync hands them out once and
    /// clears them.
    /// </summary>
    private readonly List<string> _startupWarnings = [];
    /// <summary>
    /// Start time reported in every snapshot; only StartAsync resets it.
    /// </summary>
    private DateTimeOffset _windowStartedAt;

    public LiveTokenMeter(string sessionsPath)
    {
        _sessionsPath = sessionsPath;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _states.Clear();
        _startupWarnings.Clear();
        _windowStartedAt = DateTimeOffset.Now;

        // A missing folder is not an error here; PollAsync reports it on each poll instead.
        if (!Directory.Exists(_sessionsPath))
        {
            return Task.CompletedTask;
        }

        var files = EnumerateRolloutFiles().ToArray();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = CreateState(file);
            // Content already on disk predates the window, so reading starts at the current end of
            // each file.
            state.Offset = SafeFileLength(file);
            _states[file] = state;
        }

        // Only the newest file by last write time gets a baseline; other files keep no previous
        // total, so their first new token_count uses its reported last usage, or its total, as the
        // delta.
        var latestThread = files
            .OrderByDescending(SafeLastWriteTimeUtc)
            .FirstOrDefault();
        if (latestThread is not null && _states.TryGetValue(latestThread, out var latestState))
        {
            try
            {
                ApplyBaseline(latestThread, latestState, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _startupWarnings.Add($"{Path.GetFileName(latestThread)}: live token baseline skipped ({exception.GetType().Name})");
                // The next poll retries the baseline for this file before counting anything from
                // it.
                latestState.BaselinePending = true;
            }
        }

        return Task.CompletedTask;
    }

    public Task<LiveTokenMeterSnapshot> PollAsync(CancellationToken cancellationToken)
    {
        var warnings = new List<string>(_startupWarnings);
        _startupWarnings.Clear();
        var newEntries = new List<TokenLedgerEntry>();

        if (!Directory.Exists(_sessionsPath))
        {
            warnings.Add($"Sessions path missing: {_sessionsPath}");
            return Task.FromResult(BuildSnapshot(newEntries, warnings));
        }

        foreach (var file in EnumerateRolloutFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file first seen after start gets offset 0, so its whole content counts as new use.
            if (!_states.TryGetValue(file, out var state))
            {
                state = CreateState(file);
                _states[file] = state;
            }

            try
            {
                var length = SafeFileLength(file);
                // A file shorter than the saved offset has been rewritten, so all derived state is
                // dropped and a fresh baseline is taken instead of counting.
                if (length < state.Offset)
                {
                    warnings.Add($"{Path.GetFileName(file)}: file truncated during live token collection");
                    state.Offset = 0;
                    state.LastTotalUsage = null;
                    state.Sequence = 0;
                    state.Model = null;
                    state.BaselinePending = true;
                }

                // A baseline poll emits no entries; counting resumes next poll from the offset the
                // baseline reached.
                if (state.BaselinePending)
                {
                    ApplyBaseline(file, state, cancellationToken);
                    state.BaselinePending = false;
                    warnings.Add($"{Path.GetFileName(file)}: live token baseline recovered; live deltas start after this poll");
                    continue;
                }

                if (length == state.Offset)
                {
                    continue;
                }

                var result = ScanFile(
                    file,
                    state.Offset,
                    state.LastTotalUsage,
                    state.Sequence,
                    state.Model,
                    TokenUsageSource.LiveSession,
                    cancellationToken);
                // Offsets and totals are written only after a scan succeeds, so a failed read is
                // retried from the same place on the next poll.
                state.Offset = result.Offset;
                state.LastTotalUsage = result.LastTotalUsage;
                state.Sequence = result.Sequence;
                state.Model = result.Model;
                newEntries.AddRange(result.Entries);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(file)}: live token scan skipped ({exception.GetType().Name})");
            }
        }

        return Task.FromResult(BuildSnapshot(newEntries, warnings));
    }

    private LiveTokenMeterSnapshot BuildSnapshot(
        IReadOnlyList<TokenLedgerEntry> entries,
        IReadOnlyList<string> warnings)
    {
        // Sums DeltaUsage rather than per-turn usage, so a snapshot totals the growth of
        // cumulative counters; with no entries it is TokenUsage.Zero.
        var total = entries
            .Select(entry => entry.DeltaUsage)
            .Aggregate(TokenUsage.Zero, TokenUsage.Add);
        return new LiveTokenMeterSnapshot(_windowStartedAt, DateTimeOffset.Now, total, entries, warnings);
    }

    private IEnumerable<string> EnumerateRolloutFiles()
    {
        // Sorted by path so files are visited in a stable order on every poll.
        return Directory.EnumerateFiles(_sessionsPath, "rollout-*.jsonl", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
    }

    private static LiveSessionState CreateState(string path)
    {
        return new LiveSessionState(
            ResolveSessionId(path),
            path,
            Offset: 0,
            LastTotalUsage: null,
            Sequence: 0,
            Model: null,
            BaselinePending: false);
    }

    /// <summary>
    /// Replays up to the last BaselineTailBytes of a file with no previous total and discards the
    /// entries, keeping only the end offset, last cumulative total, sequence and model. Later
    /// deltas are measured against that total, so usage written before the window is not counted.
    /// The source is default because no entry survives.
    /// </summary>
    private static void ApplyBaseline(string path, LiveSessionState state, CancellationToken cancellationToken)
    {
        var length = SafeFileLength(path);
        var startOffset = Math.Max(0, length - BaselineTailBytes);
        var result = ScanFile(
            path,
            startOffset,
            previousTotal: null,
            sequence: 0,
            model: null,
            default,
            cancellationToken);
        state.Offset = result.Offset;
        state.LastTotalUsage = result.LastTotalUsage;
        state.Sequence = result.Sequence;
        state.Model = result.Model;
    }

    /// <summary>
    /// Any failure yields DateTime.MinValue, which places the file last in the newest-first
    /// ordering.
    /// </summary>
    private static DateTime SafeLastWriteTimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Reads from offset to the end of the file and returns the parsed entries plus the state to
    /// carry forward; the returned offset advances only past bytes that were fully consumed.
    /// Example: offset 1000, 250 bytes read, last newline at index 199, trailing 50 bytes not valid
    /// JSON, so completeLength is 200 and the next offset is 1200.
    /// </summary>
    internal static LiveScanResult ScanFile(
        string path,
        long offset,
        TokenUsage? previousTotal,
        int sequence,
        string? model,
        TokenUsageSource source,
        CancellationToken cancellationToken)
    {
        var entries = new List<TokenLedgerEntry>();
        // Shared read and delete access lets the writer keep appending to or removing the file
        // while it is read.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (offset > 0)
        {
            stream.Seek(offset, SeekOrigin.Begin);
        }

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // Length up to and including the last newline; with no newline LastIndexOf gives -1, so
        // completeLength is 0 and nothing is consumed unless the whole-JSON check below accepts
        // it.
        var completeLength = Array.LastIndexOf(bytes, (byte)'\n') + 1;
        // A last line without its line end is read once it is whole JSON; a half-written one is
        // left for the next read.
        if (completeLength < bytes.Length && IsWholeJson(bytes, completeLength))
        {
            completeLength = bytes.Length;
        }
        using var reader = new StreamReader(new MemoryStream(bytes, 0, completeLength));
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A cheap substring test picks candidate model lines before parsing; the model seen so
            // far is attached to later token entries in the same scan.
            if (line.Contains("\"session_meta\"", StringComparison.Ordinal) ||
                line.Contains("\"turn_context\"", StringComparison.Ordinal))
            {
                TryUpdateModel(line, ref model);
            }
            if (!line.Contains("\"token_count\"", StringComparison.Ordinal))
            {
                continue;
            }

            // Sequence numbers continue from the carried-over value; a line that fails to parse
            // does not use up a number.
            if (!TryParseTokenCount(path, line, previousTotal, sequence + 1, model, source, out var entry) || entry is null)
            {
                continue;
            }

            sequence = (int)entry.Sequence;
            // This entry's cumulative total becomes the base for the next delta.
            previousTotal = entry.TotalUsage;
            entries.Add(entry);
        }

        return new LiveScanResult(offset + completeLength, previousTotal, sequence, model, entries);
    }

    /// <summary>
    /// True only when the bytes from start to the end parse as one JSON document; a JsonException
    /// means the line is still being written.
    /// </summary>
    private static bool IsWholeJson(byte[] bytes, int start)
    {
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes, start, bytes.Length - start));
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a line whose payload.type is token_count and whose payload.info is an object
    /// carrying total_token_usage; anything else, including malformed JSON, returns false with
    /// entry left null.
    /// </summary>
    private static bool TryParseTokenCount(
        string path,
        string line,
        TokenUsage? previousTotal,
        int sequence,
        string? model,
        TokenUsageSource source,
        out TokenLedgerEntry? entry)
    {
        entry = null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (!TryGetPayload(root, out var payload) ||
                !TryGetString(payload, "type", out var payloadType) ||
                !string.Equals(payloadType, "token_count", StringComparison.Ordinal) ||
                !payload.TryGetProperty("info", out var info) ||
                info.ValueKind != JsonValueKind.Object ||
                !TryGetUsage(info, "total_token_usage", out var totalUsage))
            {
                return false;
            }

            TokenUsage? lastUsage = TryGetUsage(info, "last_token_usage", out var reportedLastUsage)
                ? reportedLastUsage
                : null;
            // With no earlier total the delta is the reported last usage, or the whole total when
            // that is absent; afterwards it is the change in cumulative totals as computed by
            // TokenUsage.SubtractNonNegative.
            var deltaUsage = previousTotal is null
                ? lastUsage ?? totalUsage
                : TokenUsage.SubtractNonNegative(totalUsage, previousTotal);

            // A missing turn_id gives null; a missing or unparseable timestamp leaves
            // default(DateTimeOffset).
            var turnId = TryGetString(payload, "turn_id", out var turnIdValue) ? turnIdValue : null;
            TryGetTimestamp(root, out var timestamp);
            // Per-turn usage prefers the reported last usage and falls back to the computed delta.
            entry = new TokenLedgerEntry(
                ResolveSessionId(path),
                turnId,
                sequence,
                timestamp,
                source,
                TokenUsageConfidence.Exact,
                lastUsage ?? deltaUsage,
                totalUsage,
                deltaUsage)
            {
                Surface = ChatGptDesktopActivitySurface.Codex,
                Model = model
            };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Changes model only when payload.model is a string and the line is a session_meta by root or
    /// payload type, or a root turn_context; a blank value clears it to null and others are
    /// trimmed. Malformed lines leave model untouched.
    /// </summary>
    private static void TryUpdateModel(string line, ref string? model)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (!TryGetPayload(root, out var payload) || !TryGetString(payload, "model", out var candidate))
            {
                return;
            }

            _ = TryGetString(root, "type", out var rootType);
            _ = TryGetString(payload, "type", out var payloadType);
            if (string.Equals(rootType, "session_meta", StringComparison.Ordinal) ||
                string.Equals(payloadType, "session_meta", StringComparison.Ordinal) ||
                string.Equals(rootType, "turn_context", StringComparison.Ordinal))
            {
                model = string.IsNullOrWhiteSpace(candidate) ? null : candidate.Trim();
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Strips a leading rollout- from the file name without extension, so rollout-x1.jsonl gives
    /// x1; other names are used whole.
    /// </summary>
    internal static string ResolveSessionId(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        return fileName.StartsWith("rollout-", StringComparison.OrdinalIgnoreCase)
            ? fileName["rollout-".Length..]
            : fileName;
    }

    private static bool TryGetPayload(JsonElement root, out JsonElement payload)
    {
        payload = default;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("payload", out payload) &&
               payload.ValueKind == JsonValueKind.Object;
    }

    private static bool TryGetTimestamp(JsonElement root, out DateTimeOffset timestamp)
    {
        timestamp = default;
        return TryGetString(root, "timestamp", out var value) &&
               DateTimeOffset.TryParse(value, out timestamp);
    }

    /// <summary>
    /// Returns false with Zero unless the property is an object; inside it each missing or
    /// non-integer counter reads as 0.
    /// </summary>
    private static bool TryGetUsage(JsonElement container, string propertyName, out TokenUsage usage)
    {
        usage = TokenUsage.Zero;
        if (!container.TryGetProperty(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        usage = new TokenUsage(
            ReadInt64(element, "input_tokens"),
            ReadInt64(element, "cached_input_tokens"),
            ReadInt64(element, "output_tokens"),
            ReadInt64(element, "reasoning_output_tokens"),
            ReadInt64(element, "total_tokens"));
        return true;
    }

    private static long ReadInt64(JsonElement container, string propertyName)
    {
        return container.TryGetProperty(propertyName, out var value) && value.TryGetInt64(out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// A missing or non-string property gives false with an empty string; a JSON string never
    /// yields null here.
    /// </summary>
    private static bool TryGetString(JsonElement container, string propertyName, out string value)
    {
        value = "";
        if (!container.TryGetProperty(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? "";
        return true;
    }

    /// <summary>
    /// Any failure reads as length 0.
    /// </summary>
    private static long SafeFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Positional values seed settable properties so the meter can update one file's state in
    /// place; SessionId and Path stay fixed.
    /// </summary>
    private sealed record LiveSessionState(
        string SessionId,
        string Path,
        long Offset,
        TokenUsage? LastTotalUsage,
        int Sequence,
        string? Model,
        bool BaselinePending)
    {
        public long Offset { get; set; } = Offset;

        public TokenUsage? LastTotalUsage { get; set; } = LastTotalUsage;

        public int Sequence { get; set; } = Sequence;

        public string? Model { get; set; } = Model;

        public bool BaselinePending { get; set; } = BaselinePending;
    }

    /// <summary>
    /// The offset to resume from, the last cumulative total seen (or the one passed in when no
    /// entry was found), the last sequence and model, and the entries read.
    /// </summary>
    internal sealed record LiveScanResult(
        long Offset,
        TokenUsage? LastTotalUsage,
        int Sequence,
        string? Model,
        IReadOnlyList<TokenLedgerEntry> Entries);
}
