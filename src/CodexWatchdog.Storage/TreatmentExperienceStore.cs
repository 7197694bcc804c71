/*
 * Keeps treatment experience records in a file with one JSON object per line. TryAppend validates
 * a record, then rereads the file under a lock to look for an existing record with the same target
 * and round before appending. ReadAll returns only the lines that parse and pass the same
 * validation. Both public paths take the same per-instance lock, so within one instance a read
 * cannot interleave with the duplicate check and the append.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class TreatmentExperienceStore : ITreatmentExperienceStore
{
    private readonly string _path;
    /// <summary>
    /// One lock per instance, so the duplicate check and the append happen as one step for callers
    /// that share this instance.
    /// </summary>
    private readonly object _gate;

    public TreatmentExperienceStore(string path)
    {
        // The path is resolved against the current directory once, so later working-directory
        // changes do not move the file.
        _path = Path.GetFullPath(path);
        _gate = new object();
    }

    public bool TryAppend(TreatmentExperienceRecord record)
    {
        // Invalid input throws before the lock is taken and before the file is touched.
        Validate(record);

        lock (_gate)
        {
            // Records are unique by the ordinal pair (TargetId, RoundId). The whole file is reread
            // on every append, and lines that fail parsing or validation are ignored, so they
            // never block a new record.
            if (ReadAllCore().Any(existing => string.Equals(existing.TargetId, record.TargetId, StringComparison.Ordinal) && string.Equals(existing.RoundId, record.RoundId, StringComparison.Ordinal)))
            {
                return false;
            }

            // The directory name can be null or empty for a bare root path, so creation is skipped
            // in that case.
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The trailing newline keeps each record on its own line, which ReadAllCore depends on
            // when it parses line by line.
            File.AppendAllText(_path, JsonSerializer.Serialize(record, WatchdogJson.Options) + Environment.NewLine);
            return true;
        }
    }

    public IReadOnlyList<TreatmentExperienceRecord> ReadAll()
    {
        lock (_gate)
        {
            return ReadAllCore();
        }
    }

    /// <summary>
    /// Callers must already hold _gate.
    /// </summary>
    private IReadOnlyList<TreatmentExperienceRecord> ReadAllCore()
    {
        // A missing file reads as an empty list, not as an error.
        if (!File.Exists(_path))
        {
            return Array.Empty<TreatmentExperienceRecord>();
        }

        var records = new List<TreatmentExperienceRecord>();
        foreach (string line in File.ReadLines(_path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Malformed JSON, a null result and records failing IsValid are all dropped silently.
            // Exceptions other than JsonException, such as I/O errors, propagate.
            try
            {
                TreatmentExperienceRecord? record = JsonSerializer.Deserialize<TreatmentExperienceRecord>(line, WatchdogJson.Options);
                if (record is not null && IsValid(record))
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
            }
        }

        return records;
    }

    private static void Validate(TreatmentExperienceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!IsValid(record))
        {
            throw new ArgumentException("Treatment experience record is invalid.", nameof(record));
        }
    }

    /// <summary>
    /// Every check must pass. Attempt must lie between 1 and MaxAutomaticRounds inclusive.
    /// VerificationState uses PascalCase values, while the nested outcome and decision values are
    /// lowercase.
    /// </summary>
    private static bool IsValid(TreatmentExperienceRecord record)
    {
        if (record.SchemaVersion != 1 ||
            record.CreatedAt == default ||
            !string.Equals(record.ProtocolVersion, "cwd.box.v2", StringComparison.Ordinal) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.RuleVersion) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.TargetId) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.LoopId) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.RoundId) ||
            record.Attempt is < 1 or > TreatmentLoopLimits.MaxAutomaticRounds ||
            !IdsAreSafe(record.SituationIds, requireAny: true) ||
            !IdsAreSafe(record.FindingIds, requireAny: true) ||
            !IdsAreSafe(record.EvidenceIds, requireAny: true) ||
            !IdsAreSafe(record.RecommendedMethodIds, requireAny: true) ||
            !ReviewsAreSafe(record.DiagnosisReviews, record.SituationIds) ||
            !ActionsAreSafe(record.ActionsTaken) ||
            !IdsAreSafe(record.RemainingFindingIds, requireAny: false) ||
            !LessonsAreSafe(record.ReusableLessons) ||
            !IsAllowed(record.VerificationState, "Resolved", "StillPresent", "NeedsOwnerConfirmation", "Unknown", "Failed") ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.VerificationReasonCode))
        {
            return false;
        }

        // A record that passes every check is still rejected when UploadEligible is true.
        return !record.UploadEligible;
    }

    /// <summary>
    /// Exactly one review is required per situation. With situations [a, b], reviews for [a, a]
    /// pass the count check but fail when the second seen.Add returns false. "corrected" requires a
    /// valid CorrectedSituationId, and other decisions require it to be empty. Evidence refs are
    /// optional only for "insufficient_evidence".
    /// </summary>
    private static bool ReviewsAreSafe(IReadOnlyList<CwdDiagnosisReview> reviews, IReadOnlyList<string> situationIds)
    {
        if (reviews is null || situationIds is null || reviews.Count != situationIds.Count || reviews.Count > CwdTreatmentBoxProtocol.MaxItems)
        {
            return false;
        }

        var expected = situationIds.ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return reviews.All(review => review is not null &&
                                     expected.Contains(review.SituationId) &&
                                     seen.Add(review.SituationId) &&
                                     IsAllowed(review.Decision, "confirmed", "corrected", "rejected", "insufficient_evidence") &&
                                     CwdTreatmentBoxProtocol.IsValidCorrelationId(review.ReasonCode) &&
                                     (string.Equals(review.Decision, "corrected", StringComparison.Ordinal)
                                         ? CwdTreatmentBoxProtocol.IsValidCorrelationId(review.CorrectedSituationId)
                                         : string.IsNullOrEmpty(review.CorrectedSituationId)) &&
                                     IdsAreSafe(review.EvidenceRefs, requireAny: !string.Equals(review.Decision, "insufficient_evidence", StringComparison.Ordinal)));
    }

    private static bool ActionsAreSafe(IReadOnlyList<CwdTreatmentBoxAction> actions)
    {
        if (actions is null || actions.Count > CwdTreatmentBoxProtocol.MaxItems)
        {
            return false;
        }

        // Sequence must equal index + 1, so sequences [1, 3] fail at the second action. An empty
        // list passes.
        for (int index = 0; index < actions.Count; index++)
        {
            CwdTreatmentBoxAction action = actions[index];
            if (action is null ||
                action.Sequence != index + 1 ||
                !CwdTreatmentBoxProtocol.IsValidCorrelationId(action.SituationId) ||
                !CwdTreatmentBoxProtocol.IsValidCorrelationId(action.ActionId) ||
                !IsAllowed(action.Outcome, "completed", "skipped", "failed", "unknown") ||
                !IdsAreSafe(action.EvidenceRefs, requireAny: true))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lessons are accepted only while ReviewState is exactly "unreviewed_codex_report".
    /// </summary>
    private static bool LessonsAreSafe(IReadOnlyList<CwdReusableLesson> lessons)
    {
        return lessons is not null &&
               lessons.Count <= CwdTreatmentBoxProtocol.MaxItems &&
               lessons.All(lesson =>
                   lesson is not null &&
                   CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.LessonId) &&
                   CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.SituationId) &&
                   CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.MethodId) &&
                   IsAllowed(lesson.Outcome, "effective", "ineffective", "partial", "unsafe", "unknown") &&
                   string.Equals(lesson.ReviewState, "unreviewed_codex_report", StringComparison.Ordinal) &&
                   IdsAreSafe(lesson.EvidenceRefs, requireAny: true));
    }

    /// <summary>
    /// Null always fails, and an empty list passes only when requireAny is false. Duplicates are
    /// found by comparing counts: [x, y, x] has 2 distinct values against a count of 3, so it
    /// fails.
    /// </summary>
    private static bool IdsAreSafe(IReadOnlyList<string> ids, bool requireAny)
    {
        return ids is not null &&
               (!requireAny || ids.Count > 0) &&
               ids.Count <= CwdTreatmentBoxProtocol.MaxItems &&
               ids.Distinct(StringComparer.Ordinal).Count() == ids.Count &&
               ids.All(CwdTreatmentBoxProtocol.IsValidCorrelationId);
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Resolved" and "resolved" are different values.
    /// </summary>
    private static bool IsAllowed(string value, params string[] allowed)
    {
        return allowed.Contains(value, StringComparer.Ordinal);
    }
}
