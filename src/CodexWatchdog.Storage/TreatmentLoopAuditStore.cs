/*
 * Keeps an append-only audit log of treatment-loop rounds and rollbacks as JSON lines, one
 * envelope per line, in a single file. Each append validates its entry first and throws
 * ArgumentException if it is rejected. Every read re-parses the whole file and re-runs the same
 * validation, silently dropping blank, malformed or failing lines. ReadRounds returns every
 * recorded state of a loop's rounds. FindLatestAwaiting reduces the history to the last record per
 * loop and round before picking the newest one still awaiting a result.
 */
using System.Linq;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class TreatmentLoopAuditStore : ITreatmentLoopAuditStore
{
    /// <summary>
    /// Caps the length of reasons, notes and the package file name; an empty string passes.
    /// </summary>
    private const int MaxNoteLength = 512;
    private readonly string _path;

    public TreatmentLoopAuditStore(string path)
    {
        // Resolved once against the current directory at construction, so a later change of
        // working directory does not redirect the log.
        _path = Path.GetFullPath(path);
    }

    public void AppendRound(TreatmentRoundAuditEntry entry)
    {
        ValidateRound(entry);
        Append(
            new(
                "round",
                entry,
                null));
    }

    public void AppendRollback(TreatmentLoopRollbackAuditEntry entry)
    {
        ValidateRollback(entry);
        Append(
            new(
                "rollback",
                null,
                entry));
    }

    /// <summary>
    /// Returns every stored record of the loop, so one round appears once per state written for it,
    /// ordered by attempt and then creation time; an invalid loop id gives an empty list without
    /// reading the file.
    /// </summary>
    public IReadOnlyList<TreatmentRoundAuditEntry> ReadRounds(string loopId)
    {
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(loopId))
        {
            return Array.Empty<TreatmentRoundAuditEntry>();
        }

        return ReadAll()
            .Where(envelope => string.Equals(envelope.RecordType, "round", StringComparison.Ordinal))
            .Select(envelope => envelope.Round)
            .Where(entry => entry is not null && string.Equals(entry.LoopId, loopId, StringComparison.Ordinal))
            .Cast<TreatmentRoundAuditEntry>()
            .OrderBy(entry => entry.Attempt)
            .ThenBy(entry => entry.CreatedAt)
            .ToArray();
    }

    public TreatmentRoundAuditEntry? FindLatestAwaiting(
        string targetId,
        IReadOnlyList<string> findingIds)
    {
        // Finding ids match case-insensitively here, while target, loop and round ids compare
        // ordinally.
        var expected = findingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate's findings must be non-empty and a subset of the requested ones: requesting
        // [f1, f2] matches a round for [f1] but not one for [f1, f3].
        return ReadAll()
            .Where(envelope => string.Equals(envelope.RecordType, "round", StringComparison.Ordinal))
            .Select(envelope => envelope.Round)
            .Where(entry => entry is not null && string.Equals(entry.TargetId, targetId, StringComparison.Ordinal))
            .Cast<TreatmentRoundAuditEntry>()
            .Where(entry => entry.FindingIds.Count > 0 && entry.FindingIds.All(expected.Contains))
            .ToArray()
            .GroupBy(entry => entry.LoopId + "\u001F" + entry.RoundId, StringComparer.Ordinal)
            .Select(group => group.Last())
            .Where(entry => string.Equals(entry.State, nameof(SingleRoundTreatmentAuditState.AwaitingResult), StringComparison.Ordinal))
            .OrderByDescending(entry => entry.CreatedAt)
            .FirstOrDefault();
    }

    private void Append(TreatmentLoopAuditEnvelope envelope)
    {
        // Only a path with a directory part needs the directory created; a bare root path yields
        // null and skips this.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Each envelope becomes one line, the format ReadAll expects when it splits the file back
        // into records.
        File.AppendAllText(
            _path,
            JsonSerializer.Serialize(envelope, WatchdogJson.Options) + Environment.NewLine);
    }

    private IReadOnlyList<TreatmentLoopAuditEnvelope> ReadAll()
    {
        // A log never written to reads as empty rather than failing.
        if (!File.Exists(_path))
        {
            return Array.Empty<TreatmentLoopAuditEnvelope>();
        }

        return File.ReadLines(_path)
            .Select(TryDeserialize)
            .Where(envelope => envelope is not null)
            .Cast<TreatmentLoopAuditEnvelope>()
            .ToArray();
    }

    private static TreatmentLoopAuditEnvelope? TryDeserialize(string line)
    {
        // Blank lines, including a trailing newline, are skipped rather than treated as errors.
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<TreatmentLoopAuditEnvelope>(
                line,
                WatchdogJson.Options);
            if (envelope is null)
            {
                return null;
            }

            // An envelope counts only if its record type matches the payload it carries; an
            // unknown type or a missing payload falls through to null.
            if (string.Equals(envelope.RecordType, "round", StringComparison.Ordinal)
                && envelope.Round is not null)
            {
                ValidateRound(envelope.Round);
                return envelope;
            }

            if (string.Equals(envelope.RecordType, "rollback", StringComparison.Ordinal)
                && envelope.Rollback is not null)
            {
                ValidateRollback(envelope.Rollback);
                return envelope;
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return null;
        }

        return null;
    }

    private static void ValidateRound(TreatmentRoundAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Despite its name, this flag is true when any identity check fails. Attempt must lie from
        // 1 to the loop's automatic round limit.
        var identityValid =
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.LoopId)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.TargetId)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.RoundId)
            || entry.Attempt is < 1 or > TreatmentLoopLimits.MaxAutomaticRounds;
        // Also true on failure; it folds in the identity flag, so the if below throws on any
        // failed check.
        var correlationValid =
            identityValid
            || !IsSha256(entry.PackageSha256)
            || !IdsAreSafe(entry.FindingIds)
            || !IdsAreSafe(entry.MethodIds)
            || !IdsAreSafe(entry.DeferredMethodIds)
            || !IdsAreSafe(entry.SituationIds)
            || entry.SituationIds is null || entry.SituationIds.Count == 0
            || !IdsAreSafe(entry.EvidenceIds)
            || entry.EvidenceIds is null || entry.EvidenceIds.Count == 0
            || !IdsAreSafe(entry.PriorActionIds)
            || !ActionsAreSafe(entry.ActionsTaken)
            || !ReviewsAreSafe(entry.DiagnosisReviews, entry.SituationIds, entry.BoxStatus)
            || !LessonsAreSafe(entry.ReusableLessons)
            || !IdsAreSafe(entry.RemainingFindingIds)
            || !IsExactEnum<SingleRoundTreatmentAuditState>(entry.State)
            || !IsOptionalId(entry.PreviousRoundId)
            || !IsOptionalId(entry.PreviousOutcome)
            || !IsOptionalId(entry.OperationId)
            || !IsOptionalId(entry.ArtifactRollbackStatus)
            || !IsOptionalId(entry.DispatchDecision)
            || !IsOptionalId(entry.BoxStatus)
            || entry.DispatchStatusCode is < 0 or > 999
            || entry.ReceiveStatusCode is < 0 or > 999;
        if (correlationValid
            || !IsSafePath(entry.PackagePath)
            || !IsSafeNote(entry.PackageFileName)
            || !IsSafeNote(entry.Reason)
            || !IsSafeNote(entry.VerificationReason)
            || !IsSafeNote(entry.RollbackNotes))
        {
            throw new ArgumentException(
                "Treatment round audit entry is invalid.",
                nameof(entry));
        }

        // Its return value is discarded, so only an exception it raises affects the outcome.
        CwdTreatmentBoxProtocol.CreateRequest(
            entry.TargetId,
            entry.RoundId,
            "treatment_request",
            entry.FindingIds,
            entry.MethodIds,
            new CwdTreatmentBoxContext(
                entry.Attempt,
                entry.EscalationLevel,
                entry.PreviousRoundId,
                entry.PreviousOutcome,
                entry.PriorActionIds)
            {
                SituationIds = entry.SituationIds,
                EvidenceIds = entry.EvidenceIds
            });

        // Round, operation and file names are all derived from loop id and attempt: loop "loop-a",
        // attempt 3 requires round "loop-a-003", operation "cwd-loop-loop-a-003" and file
        // "treatment-loop-a-003.md".
        var expectedRoundId = $"{entry.LoopId}-{entry.Attempt:000}";
        var expectedOperationId = "cwd-loop-" + expectedRoundId;
        var expectedPackageFileName = "treatment-" + expectedRoundId + ".md";
        if (!string.Equals(entry.RoundId, expectedRoundId, StringComparison.Ordinal)
            || !string.Equals(entry.OperationId, expectedOperationId, StringComparison.Ordinal)
            || !string.Equals(entry.PackageFileName, expectedPackageFileName, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(entry.PackagePath))
        {
            throw new ArgumentException(
                "Treatment round audit correlation is invalid.",
                nameof(entry));
        }
    }

    private static void ValidateRollback(TreatmentLoopRollbackAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.LoopId)
            || !IdsAreSafe(entry.OperationIds)
            || !IdsAreSafe(entry.ExternalActionIds)
            || !IsExactEnum<TreatmentLoopRollbackState>(entry.State)
            || !NotesAreSafe(entry.RollbackNotes)
            || !IsSafeNote(entry.Reason))
        {
            throw new ArgumentException(
                "Treatment rollback audit entry is invalid.",
                nameof(entry));
        }
    }

    /// <summary>
    /// A null list fails; an empty one passes. At most MaxItems entries, each a valid correlation
    /// id.
    /// </summary>
    private static bool IdsAreSafe(IEnumerable<string>? values)
    {
        if (values is null)
        {
            return false;
        }

        var arrayOfValues = values.ToArray();
        return arrayOfValues.Length <= CwdTreatmentBoxProtocol.MaxItems
            && arrayOfValues.All(CwdTreatmentBoxProtocol.IsValidCorrelationId);
    }

    private static bool ActionsAreSafe(IEnumerable<CwdTreatmentBoxAction>? values)
    {
        if (values is null)
        {
            return false;
        }

        // Sequence numbers must run 1, 2, 3 in list order, so a gap or a reordering fails. Each
        // action needs at least one evidence reference.
        var actions = values.ToArray();
        return actions.Length <= CwdTreatmentBoxProtocol.MaxItems
            && actions
                .Select((action, index) => (action, index))
                .All(item =>
                    item.action is not null
                    && item.action.Sequence == item.index + 1
                    && CwdTreatmentBoxProtocol.IsValidCorrelationId(item.action.SituationId)
                    && CwdTreatmentBoxProtocol.IsValidCorrelationId(item.action.ActionId)
                    && item.action.Outcome is "completed" or "skipped" or "failed" or "unknown"
                    && item.action.EvidenceRefs.Count > 0
                    && IdsAreSafe(item.action.EvidenceRefs));
    }

    private static bool ReviewsAreSafe(
        IReadOnlyList<CwdDiagnosisReview>? reviews,
        IReadOnlyList<string>? situationIds,
        string? boxStatus)
    {
        if (reviews is null || situationIds is null)
        {
            return false;
        }

        // No reviews is accepted only while the box status is null or empty.
        if (reviews.Count == 0)
        {
            return string.IsNullOrEmpty(boxStatus);
        }

        // Reviews must cover the distinct situation ids one for one: situations [s1, s2] need
        // exactly one review for s1 and one for s2, and two reviews for s1 fail the set
        // comparison.
        var expected = situationIds.ToHashSet(StringComparer.Ordinal);
        return reviews.Count == expected.Count
            && reviews.All(review => review is not null)
            && reviews.Select(review => review.SituationId).ToHashSet(StringComparer.Ordinal).SetEquals(expected)
            && reviews.All(review =>
                review is not null
                && review.Decision is "confirmed" or "corrected" or "rejected" or "insufficient_evidence"
                && CwdTreatmentBoxProtocol.IsValidCorrelationId(review.ReasonCode)
                && (review.Decision == "corrected"
                    ? CwdTreatmentBoxProtocol.IsValidCorrelationId(review.CorrectedSituationId)
                    : string.IsNullOrEmpty(review.CorrectedSituationId))
                && IdsAreSafe(review.EvidenceRefs));
    }

    private static bool LessonsAreSafe(IReadOnlyList<CwdReusableLesson>? lessons)
    {
        return lessons is not null
            && lessons.Count <= CwdTreatmentBoxProtocol.MaxItems
            && lessons.All(lesson =>
                lesson is not null
                && CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.LessonId)
                && CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.SituationId)
                && CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.MethodId)
                && lesson.Outcome is "effective" or "ineffective" or "partial" or "unsafe" or "unknown"
                && string.Equals(
                    lesson.ReviewState,
                    "unreviewed_codex_report",
                    StringComparison.Ordinal)
                && lesson.EvidenceRefs.Count > 0
                && IdsAreSafe(lesson.EvidenceRefs));
    }

    private static bool NotesAreSafe(IEnumerable<string>? values)
    {
        return values is not null && values.All(IsSafeNote);
    }

    /// <summary>
    /// Null fails, empty passes; any control character, including a newline, rejects the value.
    /// </summary>
    private static bool IsSafeNote(string? value)
    {
        return value is not null
            && value.Length <= MaxNoteLength
            && value.All(character => !char.IsControl(character));
    }

    private static bool IsSha256(string? value)
    {
        // Uri.IsHexDigit accepts both cases, so upper- and lower-case digests both pass.
        return value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static bool IsOptionalId(string? value)
    {
        return string.IsNullOrEmpty(value) || CwdTreatmentBoxProtocol.IsValidCorrelationId(value);
    }

    private static bool IsSafePath(string? value)
    {
        return value is not null
            && value.Length <= 1024
            && value.All(character => !char.IsControl(character));
    }

    private static bool IsExactEnum<TEnum>(string value)
        where TEnum : struct, Enum
    {
        // Case-sensitive parse plus a round-trip check: "0" parses to AwaitingResult, but its name
        // differs from "0", so numeric strings are rejected.
        return Enum.TryParse<TEnum>(value, false, out var parsed)
            && string.Equals(parsed.ToString(), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// A "round" envelope carries Round with Rollback null, and a "rollback" envelope the reverse.
    /// </summary>
    private sealed record TreatmentLoopAuditEnvelope(
        string RecordType,
        TreatmentRoundAuditEntry? Round,
        TreatmentLoopRollbackAuditEntry? Rollback);

    /// <summary>
    /// Only its member names matter here: states are stored and compared as strings.
    /// </summary>
    private enum SingleRoundTreatmentAuditState
    {
        AwaitingResult = 0,
        NeedsOwnerConfirmation = 1,
        Unknown = 2,
        StillPresent = 3,
        Resolved = 4,
        Failed = 5
    }
}
