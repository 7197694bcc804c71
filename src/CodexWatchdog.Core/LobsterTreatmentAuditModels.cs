/*
 * Records the audit trail of one treatment step in two phases. The first is an "authorization"
 * reservation that holds the authorization's fields and review decisions, with outcome "reserved".
 * The second is a "step_result" entry that repeats the authorization fields and adds the single
 * action's outcome, backup, rollback and reusable lessons, with outcome "accepted". The two static
 * factories build entries from live objects, and ToAuthorization and ToStepResult rebuild those
 * objects from a stored entry. Collections are copied into new arrays with ToArray both on the way
 * in and on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodexWatchdog.Core;

public sealed record LobsterTreatmentAuditRecord
{
    /// <summary>
    /// Neither factory sets SchemaVersion or ProtocolVersion, so every entry they build carries
    /// these defaults.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset CreatedAt { get; init; }
    public string ProtocolVersion { get; init; } = "cwd.box.v3";
    public string Phase { get; init; } = string.Empty;
    public string TargetId { get; init; } = string.Empty;
    public string RoundId { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string AdjudicationId { get; init; } = string.Empty;
    public string AuthorizationId { get; init; } = string.Empty;
    public string AuthorizationSha256 { get; init; } = string.Empty;
    public string SituationId { get; init; } = string.Empty;
    public string SolutionId { get; init; } = string.Empty;
    public string ActionId { get; init; } = string.Empty;
    public string SafetyLevel { get; init; } = string.Empty;
    /// <summary>
    /// The source depends on the phase: a reservation copies the authorization's EvidenceIds, while
    /// an accepted step copies the action's EvidenceRefs. So ToAuthorization on a step_result entry
    /// returns the action's evidence, not the authorization's.
    /// </summary>
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
    public DateTimeOffset AuthorizationCreatedAt { get; init; }
    public DateTimeOffset AuthorizationExpiresAt { get; init; }
    public bool RequiresBackup { get; init; }
    public bool RequiresRollback { get; init; }
    public IReadOnlyList<LobsterAdjudicationReview> ReviewDecisions { get; init; } =
        Array.Empty<LobsterAdjudicationReview>();
    /// <summary>
    /// This and the fields below up to VerificationClaimId are filled only by
    /// CreateAcceptedStepResult. On a reservation they keep their defaults: the default
    /// DateTimeOffset, empty strings, false and an empty list.
    /// </summary>
    public DateTimeOffset StepAcceptedAt { get; init; }
    public string ActionOutcome { get; init; } = string.Empty;
    public bool BackupRequired { get; init; }
    public string BackupId { get; init; } = string.Empty;
    public string BackupState { get; init; } = string.Empty;
    public bool RollbackRequired { get; init; }
    public string RollbackId { get; init; } = string.Empty;
    public string RollbackState { get; init; } = string.Empty;
    public IReadOnlyList<LobsterReusableLessonCandidate> ReusableLessons { get; init; } =
        Array.Empty<LobsterReusableLessonCandidate>();
    public string VerificationClaimId { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;

    /// <summary>
    /// The reviews are copied here and only here; the step-result factory leaves ReviewDecisions
    /// empty. CreatedAt is the reservation time, distinct from AuthorizationCreatedAt, which keeps
    /// the authorization's own timestamp.
    /// </summary>
    public static LobsterTreatmentAuditRecord CreateAuthorizationReservation(
        LobsterStepAuthorization authorization,
        IReadOnlyList<LobsterAdjudicationReview> reviews,
        DateTimeOffset reservedAt) =>
        new()
        {
            CreatedAt = reservedAt,
            Phase = "authorization",
            TargetId = authorization.TargetId,
            RoundId = authorization.RoundId,
            PackageSha256 = authorization.PackageSha256,
            AdjudicationId = authorization.AdjudicationId,
            AuthorizationId = authorization.AuthorizationId,
            AuthorizationSha256 = authorization.AuthorizationSha256,
            SituationId = authorization.SituationId,
            SolutionId = authorization.SolutionId,
            ActionId = authorization.ActionId,
            SafetyLevel = authorization.SafetyLevel,
            EvidenceIds = authorization.EvidenceIds.ToArray(),
            AuthorizationCreatedAt = authorization.CreatedAt,
            AuthorizationExpiresAt = authorization.ExpiresAt,
            RequiresBackup = authorization.RequiresBackup,
            RequiresRollback = authorization.RequiresRollback,
            ReviewDecisions = reviews.ToArray(),
            Outcome = "reserved"
        };

    public static LobsterTreatmentAuditRecord CreateAcceptedStepResult(
        LobsterStepAuthorization authorization,
        LobsterStepResult stepResult,
        DateTimeOffset acceptedAt)
    {
        // Single throws InvalidOperationException when ActionResults is empty or holds more than
        // one entry. A step result can therefore be audited only if it carries exactly one action,
        // matching the one set of action fields this record stores.
        var action = stepResult.ActionResults.Single();
        // Identity fields come from the authorization rather than from stepResult. StepAcceptedAt
        // and CreatedAt both take acceptedAt.
        return new LobsterTreatmentAuditRecord
        {
            CreatedAt = acceptedAt,
            Phase = "step_result",
            TargetId = authorization.TargetId,
            RoundId = authorization.RoundId,
            PackageSha256 = authorization.PackageSha256,
            AdjudicationId = authorization.AdjudicationId,
            AuthorizationId = authorization.AuthorizationId,
            AuthorizationSha256 = authorization.AuthorizationSha256,
            SituationId = authorization.SituationId,
            SolutionId = authorization.SolutionId,
            ActionId = authorization.ActionId,
            SafetyLevel = authorization.SafetyLevel,
            EvidenceIds = action.EvidenceRefs.ToArray(),
            AuthorizationCreatedAt = authorization.CreatedAt,
            AuthorizationExpiresAt = authorization.ExpiresAt,
            RequiresBackup = authorization.RequiresBackup,
            RequiresRollback = authorization.RequiresRollback,
            StepAcceptedAt = acceptedAt,
            ActionOutcome = action.Outcome,
            BackupRequired = action.BackupRequired,
            BackupId = action.BackupId,
            BackupState = action.BackupState,
            RollbackRequired = action.RollbackRequired,
            RollbackId = action.RollbackId,
            RollbackState = action.RollbackState,
            ReusableLessons = stepResult.ReusableLessons.ToArray(),
            Outcome = "accepted"
        };
    }

    /// <summary>
    /// Restores the authorization from the entry, mapping AuthorizationCreatedAt and
    /// AuthorizationExpiresAt back to CreatedAt and ExpiresAt. The entry's own CreatedAt, the
    /// review decisions and all step fields are dropped.
    /// </summary>
    public LobsterStepAuthorization ToAuthorization() =>
        new()
        {
            TargetId = TargetId,
            RoundId = RoundId,
            PackageSha256 = PackageSha256,
            AdjudicationId = AdjudicationId,
            AuthorizationId = AuthorizationId,
            AuthorizationSha256 = AuthorizationSha256,
            SituationId = SituationId,
            SolutionId = SolutionId,
            ActionId = ActionId,
            SafetyLevel = SafetyLevel,
            EvidenceIds = EvidenceIds.ToArray(),
            CreatedAt = AuthorizationCreatedAt,
            ExpiresAt = AuthorizationExpiresAt,
            RequiresBackup = RequiresBackup,
            RequiresRollback = RequiresRollback
        };

    /// <summary>
    /// Rebuilds a step result with exactly one action, passing the literal 1 as its first
    /// constructor argument. When called on a reservation entry, the action's outcome, backup and
    /// rollback values are the empty or false defaults, and ReusableLessons is empty.
    /// </summary>
    public LobsterStepResult ToStepResult() =>
        new()
        {
            TargetId = TargetId,
            RoundId = RoundId,
            PackageSha256 = PackageSha256,
            AdjudicationId = AdjudicationId,
            AuthorizationId = AuthorizationId,
            AuthorizationSha256 = AuthorizationSha256,
            AuthorizationExpiresAt = AuthorizationExpiresAt,
            ActionResults =
            [
                new LobsterStepActionResult(
                    1,
                    SituationId,
                    SolutionId,
                    ActionId,
                    SafetyLevel,
                    EvidenceIds.ToArray(),
                    ActionOutcome,
                    BackupRequired,
                    BackupId,
                    BackupState,
                    RollbackRequired,
                    RollbackId,
                    RollbackState)
            ],
            ReusableLessons = ReusableLessons.ToArray()
        };
}

/// <summary>
/// Pairs a reservation disposition with the audit record it refers to, so a caller receives both
/// from one reservation attempt.
/// </summary>
public sealed record LobsterAuthorizationReservationResult(
    LobsterAuthorizationReservationDisposition Disposition,
    LobsterTreatmentAuditRecord Record);
