/*
 * Keeps treatment experience records in a JSON Lines file, one serialized record per line, guarded
 * by the "experience" path lock from LobsterPathMutex. An append is validated before locking, then
 * refused if the file already holds a record with the same target, round and authorization. Reads
 * skip blank, malformed and invalid lines. IsValid and its helpers hold the schema rules shared by
 * both paths: each evidence id must be cited by a review that selects the record's situation, and
 * lessons may cite only that evidence.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class LobsterTreatmentExperienceStore : ILobsterTreatmentExperienceStore
{
    private readonly string _path;
    public LobsterTreatmentExperienceStore(string path) => _path = Path.GetFullPath(path);
    /// <summary>
    /// Returns the same mutex name that TryAppend and ReadAll lock on for this path.
    /// </summary>
    public static string GetCrossProcessMutexName(string path) => LobsterPathMutex.GetName(path, "experience");

    /// <summary>
    /// Throws for a null or invalid record. Returns false for a duplicate, when the lock is not
    /// taken in time, or on the I/O errors LobsterPathMutex swallows. Returns true only after the
    /// line is written.
    /// </summary>
    public bool TryAppend(LobsterTreatmentExperienceRecord record)
    {
        Validate(record);
        return LobsterPathMutex.TryExecute(_path, "experience", () =>
        {
            // The duplicate key is (TargetId, RoundId, AuthorizationId). The file is re-read while
            // the lock is held, so a line another writer added just before is taken into account.
            if (ReadAllCore().Any(existing =>
                    existing.TargetId == record.TargetId
                    && existing.RoundId == record.RoundId
                    && existing.AuthorizationId == record.AuthorizationId))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.AppendAllText(_path, JsonSerializer.Serialize(record, WatchdogJson.Options) + Environment.NewLine);
            return true;
        }, out var appended) && appended;
    }

    /// <summary>
    /// Returns an empty list both for a missing file and for a lock timeout, so callers cannot tell
    /// these apart.
    /// </summary>
    public IReadOnlyList<LobsterTreatmentExperienceRecord> ReadAll() =>
        LobsterPathMutex.TryExecute(_path, "experience", ReadAllCore, out var records)
            ? records
            : Array.Empty<LobsterTreatmentExperienceRecord>();

    private IReadOnlyList<LobsterTreatmentExperienceRecord> ReadAllCore()
    {
        if (!File.Exists(_path)) return Array.Empty<LobsterTreatmentExperienceRecord>();
        var records = new List<LobsterTreatmentExperienceRecord>();
        foreach (var line in File.ReadLines(_path))
        {
            // Unparseable JSON and records failing IsValid are dropped silently, so one bad line
            // does not hide the rest.
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<LobsterTreatmentExperienceRecord>(line, WatchdogJson.Options);
                if (record is not null && IsValid(record)) records.Add(record);
            }
            catch (JsonException) { }
        }
        return records;
    }

    private static void Validate(LobsterTreatmentExperienceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!IsValid(record))
            throw new ArgumentException("Lobster treatment experience record is invalid.", nameof(record));
    }

    /// <summary>
    /// Schema version and protocol are fixed values, UploadEligible must be false, and every
    /// correlation id field must pass the protocol check.
    /// </summary>
    private static bool IsValid(LobsterTreatmentExperienceRecord record) =>
        record.SchemaVersion == 1
        && record.CreatedAt != default
        && record.ProtocolVersion == "cwd.box.v3"
        && IsCanonicalTargetId(record.TargetId)
        && CwdTreatmentBoxProtocol.IsValidCorrelationId(record.RoundId)
        && LobsterTreatmentBoxProtocol.IsSha256(record.PackageSha256)
        && CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AdjudicationId)
        && CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AuthorizationId)
        && CwdTreatmentBoxProtocol.IsValidCorrelationId(record.SituationId)
        && CwdTreatmentBoxProtocol.IsValidCorrelationId(record.ActionId)
        && IdsAreSafe(record.EvidenceIds, requireAny: true)
        && IsKnownSituationAction(record.SituationId, record.ActionId)
        && ReviewsAreValid(record.ReviewDecisions)
        && ReviewsAuthorizeSelection(record.ReviewDecisions, record.SituationId, record.EvidenceIds)
        && record.ActionOutcome is "completed" or "failed" or "skipped" or "unknown"
        && record.FreshVerificationState is "Resolved" or "StillPresent" or "Unknown"
        && LessonsAreValid(record.ReusableLessons, record.SituationId, record.ActionId, record.EvidenceIds)
        && !record.UploadEligible;

    /// <summary>
    /// Allows 1 to 32 reviews, at most one per situation. A corrected review needs a known
    /// corrected situation, and other decisions must leave it empty. Only insufficient_evidence
    /// reviews may cite no evidence.
    /// </summary>
    private static bool ReviewsAreValid(IReadOnlyList<LobsterAdjudicationReview> reviews) =>
        reviews is not null
        && reviews.Count is > 0 and <= 32
        && !reviews.Any(review => review is null)
        && reviews.Select(review => review.SituationId).Distinct(StringComparer.Ordinal).Count() == reviews.Count
        && reviews.All(review =>
            LobsterTreatmentCatalog.KnownSituationIds.Contains(review.SituationId, StringComparer.Ordinal)
            && review.Decision is "confirmed" or "corrected" or "rejected" or "insufficient_evidence"
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(review.ReasonCode)
            && (review.Decision == "corrected"
                ? LobsterTreatmentCatalog.KnownSituationIds.Contains(review.CorrectedSituationId, StringComparer.Ordinal)
                : string.IsNullOrEmpty(review.CorrectedSituationId))
            && IdsAreSafe(review.EvidenceRefs, requireAny: review.Decision != "insufficient_evidence"));

    /// <summary>
    /// Every authorized evidence id must be cited by some review that selects the record's
    /// situation. Example: situation S with evidence [e1, e2]; review A confirms S citing e1 and
    /// review B corrects to S citing e2, so this passes. If B were rejected, e2 would be uncovered
    /// and this would return false.
    /// </summary>
    private static bool ReviewsAuthorizeSelection(
        IReadOnlyList<LobsterAdjudicationReview> reviews,
        string situationId,
        IReadOnlyList<string> authorizedEvidence)
    {
        var selectedReviews = reviews.Where(review =>
            (review.Decision == "confirmed" && review.SituationId == situationId)
            || (review.Decision == "corrected" && review.CorrectedSituationId == situationId)).ToArray();
        return selectedReviews.Length > 0
            && authorizedEvidence.All(evidenceId =>
                selectedReviews.Any(review => review.EvidenceRefs.Contains(evidenceId, StringComparer.Ordinal)));
    }

    /// <summary>
    /// Unlike reviews, an empty lesson list passes. Each lesson must carry the record's own
    /// situation and action and cite only evidence the record authorizes.
    /// </summary>
    private static bool LessonsAreValid(
        IReadOnlyList<LobsterReusableLessonCandidate> lessons,
        string situationId,
        string actionId,
        IReadOnlyList<string> authorizedEvidence) =>
        lessons is not null
        && lessons.Count <= 32
        && !lessons.Any(lesson => lesson is null)
        && lessons.Select(lesson => lesson.LessonId).Distinct(StringComparer.Ordinal).Count() == lessons.Count
        && lessons.All(lesson =>
            CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.LessonId)
            && lesson.SituationId == situationId
            && lesson.ActionId == actionId
            && lesson.Outcome is "effective" or "ineffective" or "partial" or "unsafe" or "unknown"
            && lesson.ReviewState == "unreviewed_codex_report"
            && IdsAreSafe(lesson.EvidenceRefs, requireAny: true)
            && lesson.EvidenceRefs.All(id => authorizedEvidence.Contains(id, StringComparer.Ordinal)));

    /// <summary>
    /// A null list fails. Otherwise it allows up to 32 distinct ids, each passing the correlation
    /// id check, and needs at least one when requireAny is set.
    /// </summary>
    private static bool IdsAreSafe(IReadOnlyList<string> ids, bool requireAny)
        => ids is not null
            && (!requireAny || ids.Count > 0)
            && ids.Count <= 32
            && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count
            && ids.All(CwdTreatmentBoxProtocol.IsValidCorrelationId);

    /// <summary>
    /// The round-trip comparison accepts only the lowercase hyphenated form, so uppercase or braced
    /// input fails; Guid.Empty is also rejected.
    /// </summary>
    private static bool IsCanonicalTargetId(string value) =>
        Guid.TryParseExact(value, "D", out var guid)
        && guid != Guid.Empty
        && guid.ToString("D") == value;

    /// <summary>
    /// The action must appear among the candidate solutions the catalog gives for this single
    /// situation.
    /// </summary>
    private static bool IsKnownSituationAction(string situationId, string actionId) =>
        LobsterTreatmentCatalog.SelectGuidance(new[] { situationId })
            .SelectMany(guidance => guidance.CandidateSolutions)
            .Any(solution => solution.ActionId == actionId);
}
