/*
 * Runs a bounded, multi-round treatment loop and can undo what it left behind. RunAsync keeps only
 * the evidence-ready situations and the requested findings they cover, and plans which methods are
 * safe. It then either resumes the latest awaiting round for the same target and findings or
 * starts a new loop at attempt 1. Each round builds a package, runs it through the single-round
 * orchestrator, appends an audit entry and records experience. Awaiting rounds go to the recovery
 * coordinator when one is present, and StillPresent outcomes carry the round id, prior action ids
 * and remaining findings forward until MaxRounds. The audit store is the shared state: every
 * result embeds the loop's rounds read back from it, and resume timing and RollbackAsync both read
 * it.
 */
using System.Security.Cryptography;
using CodexWatchdog.Core;
namespace CodexWatchdog.App.ViewModels;
public sealed class BoundedTreatmentLoopOrchestrator : IBoundedTreatmentLoopOrchestrator
{
    private readonly ISingleRoundTreatmentOrchestrator _rounds;
    private readonly ITreatmentLoopAuditStore _audit;
    private readonly ITreatmentRoundPackageStore _packages;
    /// <summary>
    /// Defaults to CreateLoopId. Whatever it returns must pass IsValidCorrelationId, otherwise
    /// RunAsync throws and turns the error into a Failed result.
    /// </summary>
    private readonly Func<string> _loopIdFactory;
    /// <summary>
    /// When this is null, an AwaitingResult round skips recovery and ends the loop as
    /// AwaitingResult through ResultForOutcome.
    /// </summary>
    private readonly IStalledConversationRecoveryCoordinator? _recovery;
    /// <summary>
    /// When this is null, rollback reports no stop or continue actions. When _experienceStore is
    /// null, RecordExperience writes nothing.
    /// </summary>
    private readonly IConversationRecoveryStore? _recoveryStore;
    private readonly ITreatmentExperienceStore? _experienceStore;
    public BoundedTreatmentLoopOrchestrator(
        ISingleRoundTreatmentOrchestrator rounds,ITreatmentLoopAuditStore audit,
        ITreatmentRoundPackageStore packages,Func<string>? loopIdFactory=null,
        IStalledConversationRecoveryCoordinator? recovery=null,
        IConversationRecoveryStore? recoveryStore=null,
        ITreatmentExperienceStore? experienceStore=null)
    {_rounds=rounds;_audit=audit;_packages=packages;_loopIdFactory=loopIdFactory??CreateLoopId;_recovery=recovery;_recoveryStore=recoveryStore;_experienceStore=experienceStore;}
    /// <summary>
    /// Any exception except cancellation becomes a Failed result named after the exception type,
    /// while cancellation propagates. A null request, for example, yields
    /// "treatment_loop_failed:ArgumentNullException".
    /// </summary>
    public async Task<TreatmentLoopResult> RunAsync(TreatmentLoopRequest request,CancellationToken cancellationToken)
    {
        try
        {
            Validate(request);
            // A situation counts only if it is evidence-ready, has a valid id and lists at least
            // one evidence id and one finding id. With none left, the result is Unknown with an
            // empty loop id and zero attempts.
            var situations=request.Situations.Where(situation=>situation.IsEvidenceReady
                && CwdTreatmentBoxProtocol.IsValidCorrelationId(situation.SituationId)
                && situation.EvidenceIds.Count>0&&situation.FindingIds.Count>0).ToArray();
            if(situations.Length==0)return new(TreatmentLoopState.Unknown,"",0,
                "no_evidence_ready_preset_situation",Array.Empty<TreatmentRoundAuditEntry>());
            var situationFindings=situations.SelectMany(situation=>situation.FindingIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The kept findings follow request order and are deduplicated case-insensitively,
            // first spelling winning. For example, a request of ["F1","f1","F2"] with situations
            // covering only "F1" gives ["F1"].
            var findingIds=request.FindingIds.Where(situationFindings.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if(findingIds.Length==0)return new(TreatmentLoopState.Unknown,"",0,
                "no_evidence_ready_preset_situation",Array.Empty<TreatmentRoundAuditEntry>());
            var candidateMethodIds=situations.SelectMany(situation=>situation.CandidateMethodIds)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The planner sees only applicable methods that some kept situation lists as a
            // candidate. If none is safe, the loop stops before any package or audit entry is
            // created.
            var safety=TreatmentLoopSafetyPlanner.Create(request.ApplicableMethods.Where(method=>candidateMethodIds.Contains(method.MethodId)));
            if(safety.SafeMethodIds.Count==0)return new(TreatmentLoopState.NeedsOwnerConfirmation,
                "",0,"no_safe_automatic_method",Array.Empty<TreatmentRoundAuditEntry>());
            var targetId=BomRepairTargetPolicy.BuildTargetId(request.Date);
            // The pending round is looked up by the date-derived target id and the chosen
            // findings, and when one is found the loop resumes it instead of starting a new loop.
            var pending=_audit.FindLatestAwaiting(targetId,findingIds);
            if(pending is not null)return await ResumeLoopAsync(request,safety,pending,cancellationToken);
            var loopId=_loopIdFactory();
            if(!CwdTreatmentBoxProtocol.IsValidCorrelationId(loopId))
                throw new InvalidOperationException("The treatment loop id is invalid.");
            // A new loop starts at attempt 1 with no previous round, no previous outcome and no
            // prior actions.
            return await ExecuteFromAttemptAsync(request,safety,loopId,1,"","",
                Array.Empty<string>(),findingIds,cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {return new(TreatmentLoopState.Failed,"",0,
            "treatment_loop_failed:"+error.GetType().Name,Array.Empty<TreatmentRoundAuditEntry>());}
    }

    /// <summary>
    /// All work is synchronous and wrapped in a completed task, so cancellation is checked only
    /// here at the start. A null or invalid id returns Failed with an empty string or the given id.
    /// </summary>
    public Task<TreatmentLoopRollbackResult> RollbackAsync(string loopId,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(!CwdTreatmentBoxProtocol.IsValidCorrelationId(loopId))
            return Task.FromResult(new TreatmentLoopRollbackResult(TreatmentLoopRollbackState.Failed,loopId??"",
                Array.Empty<TreatmentRoundArtifactRollbackResult>(),Array.Empty<string>(),Array.Empty<string>(),"treatment_loop_id_invalid"));
        // Includes every audit entry of the loop, also re-received entries that share a round id.
        // Below, only the last entry per operation id is checked for ownership.
        var rounds=_audit.ReadRounds(loopId);
        // Only round packages this store still owns (same path, operation and hash) are undone;
        // a package already rolled back is no longer owned and is left alone.
        var artifacts=rounds.Where(round=>!string.IsNullOrEmpty(round.OperationId))
            .GroupBy(round=>round.OperationId,StringComparer.Ordinal).Select(group=>group.Last())
            .Where(round=>_packages.IsOwnedPackage(round.PackagePath,round.OperationId,round.PackageSha256))
            .Select(round=>_packages.Rollback(round.OperationId)).ToArray();
        // Actions Codex reported and verified stop/continue steps happened outside this program and
        // cannot be undone here; they are handed to the owner with the rounds' rollback notes.
        var externalActionIds=rounds.SelectMany(round=>round.ActionsTaken)
            .Where(action=>action.Outcome=="completed").Select(action=>action.ActionId)
            .Concat(RecoveryActionIds(loopId)).Distinct(StringComparer.Ordinal).Take(CwdTreatmentBoxProtocol.MaxItems).ToArray();
        // Notes are deduplicated ordinally, and blank notes are dropped.
        var notes=rounds.Select(round=>round.RollbackNotes).Where(note=>!string.IsNullOrWhiteSpace(note))
            .Distinct(StringComparer.Ordinal).ToArray();
        // Precedence is: unknown loop, then any failed artifact rollback, then external actions,
        // then rolled-back artifacts. For example, two artifacts rolled back plus one completed
        // action gives NeedsOwnerConfirmation, not RolledBack.
        var (state,reason)=rounds.Count==0?(TreatmentLoopRollbackState.NoChange,"treatment_loop_not_found")
            :artifacts.Any(artifact=>!artifact.RolledBack)?(TreatmentLoopRollbackState.Failed,"treatment_artifact_rollback_failed")
            :externalActionIds.Length>0?(TreatmentLoopRollbackState.NeedsOwnerConfirmation,"external_actions_need_owner_review")
            :artifacts.Length>0?(TreatmentLoopRollbackState.RolledBack,"treatment_artifacts_rolled_back")
            :(TreatmentLoopRollbackState.NoChange,"no_owned_treatment_artifact");
        // A rollback entry is written only for a loop that has rounds, so an unknown loop id
        // leaves no trace in the audit.
        if(rounds.Count>0)_audit.AppendRollback(new TreatmentLoopRollbackAuditEntry
        {
            CreatedAt=DateTimeOffset.Now,LoopId=loopId,State=state.ToString(),
            OperationIds=artifacts.Select(artifact=>artifact.OperationId).ToArray(),
            ExternalActionIds=externalActionIds,RollbackNotes=notes,Reason=reason
        });
        return Task.FromResult(new TreatmentLoopRollbackResult(state,loopId,artifacts,externalActionIds,notes,reason));
    }

    /// <summary>
    /// Rebuilds the round context from the pending audit entry rather than from the current
    /// request's situations. It stops as Failed without resuming if the recorded package is no
    /// longer owned or its hash changed.
    /// </summary>
    private async Task<TreatmentLoopResult> ResumeLoopAsync(TreatmentLoopRequest request,TreatmentLoopSafetyPlan safety,
        TreatmentRoundAuditEntry pending,CancellationToken cancellationToken)
    {
        if(!_packages.IsOwnedPackage(pending.PackagePath,pending.OperationId,pending.PackageSha256))
            return Result(pending.LoopId,TreatmentLoopState.Failed,pending.Attempt,
                "pending_round_package_not_owned_or_changed");
        var context=new CwdTreatmentBoxContext(
            pending.Attempt,pending.EscalationLevel,
            pending.PreviousRoundId,pending.PreviousOutcome,
            pending.PriorActionIds)
        {
            SituationIds=pending.SituationIds,
            EvidenceIds=pending.EvidenceIds
        };
        var roundRequest=new SingleRoundTreatmentRequest(
            request.BaseUrl,pending.PackagePath,request.Date,pending.RoundId,
        pending.FindingIds,pending.MethodIds,context,true,pending.PackageSha256);
        var outcome=await _rounds.ResumeAsync(roundRequest,cancellationToken);
        // This runs after the resume but before the new entry is appended, and it picks the
        // earliest AwaitingResult entry of this round. For example, entries at 10:00 and 10:05
        // give 10:00, so recovery measures the wait from the first wait.
        var pendingSince=ResolvePendingSince(pending.LoopId,pending.RoundId,pending.CreatedAt);
        var resumedAudit=CreateAudit(
            pending.LoopId,BomRepairTargetPolicy.BuildTargetId(request.Date),pending.Attempt,
            pending.EscalationLevel,pending.PreviousRoundId,pending.PreviousOutcome,
            pending.PriorActionIds,pending.PackagePath,pending.PackageSha256,
            pending.OperationId,pending.ArtifactRollbackStatus,pending.FindingIds,
            pending.MethodIds,safety.DeferredMethodIds,pending.SituationIds,
            pending.EvidenceIds,outcome);
        // The entry is appended before recovery and the continuation checks, so even a terminal
        // outcome appears in the result's round list.
        _audit.AppendRound(resumedAudit);
        RecordExperience(resumedAudit,outcome);
        if(outcome.State==SingleRoundTreatmentState.AwaitingResult&&_recovery is not null)
        {
            var decision=await HandleAwaitingAsync(request,roundRequest,resumedAudit,pendingSince,cancellationToken);
            if(decision.Terminal is not null)return decision.Terminal;
            outcome=decision.Outcome!;
        }
        // These continuation checks run in the same order as in ExecuteFromAttemptAsync. The round
        // limit is the current request's MaxRounds compared with the pending attempt.
        if(outcome.State!=SingleRoundTreatmentState.StillPresent)
            return ResultForOutcome(pending.LoopId,pending.Attempt,outcome);
        if(outcome.HasDiagnosticDisagreement)
            return Result(pending.LoopId,TreatmentLoopState.NeedsOwnerConfirmation,
                pending.Attempt,"diagnostic_disagreement_requires_owner_review");
        if (pending.Attempt>=request.MaxRounds)
            return Result(pending.LoopId,TreatmentLoopState.Exhausted,
                pending.Attempt,"automatic_round_limit_reached");
        // The loop continues from the next attempt, with this round as the previous round and its
        // reported actions and remaining findings carried forward.
        return await ExecuteFromAttemptAsync(request,safety,pending.LoopId,pending.Attempt+1,
            pending.RoundId,"StillPresent",ResolvePriorActionIds(outcome),
            ResolveRemainingFindingIds(outcome,pending.FindingIds),cancellationToken);
    }
    private async Task<TreatmentLoopResult> ExecuteFromAttemptAsync(
        TreatmentLoopRequest request,TreatmentLoopSafetyPlan safety,
        string loopId,int firstAttempt,string previousRoundId,
        string previousOutcome,IReadOnlyList<string> priorActionIds,
        IReadOnlyList<string> currentFindingIds,
        CancellationToken cancellationToken)
    {
        var attempt=firstAttempt;
        // From RunAsync the first attempt is 1 and MaxRounds is at least 1, so the body runs at
        // least once. The fall-through return after the loop reports MaxRounds attempts.
        while(attempt<=request.MaxRounds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var level=EscalationLevel(attempt);
            // The attempt is zero-padded to three digits, so attempt 2 of loop "X" gives "X-002".
            // CreateAudit rebuilds the same id from loopId and attempt.
            var roundId=$"{loopId}-{attempt:000}";
            // Situations are recomputed each round from the findings still open, so a situation
            // drops out once none of its findings remain. This check uses only IsEvidenceReady,
            // not the id and count filter from RunAsync.
            var roundSituations=ResolveRoundSituations(request.Situations,currentFindingIds);
            var situationIds=roundSituations.Select(situation=>situation.SituationId).ToArray();
            var evidenceIds=roundSituations.SelectMany(situation=>situation.EvidenceIds)
                .Distinct(StringComparer.Ordinal).ToArray();
            var roundCandidates=roundSituations.SelectMany(situation=>situation.CandidateMethodIds)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keeps the safety plan's order, limited to the methods this round's situations name
            // as candidates.
            var roundMethodIds=safety.SafeMethodIds.Where(roundCandidates.Contains).ToArray();
            // Reports attempt-1 as the completed attempts, so a missing contract on attempt 1
            // reports 0.
            if(situationIds.Length==0||evidenceIds.Length==0||roundMethodIds.Length==0)
                return Result(loopId,TreatmentLoopState.Unknown,attempt-1,
                    "round_evidence_contract_missing");
            // The package is created before the round runs. Its path, hash and operation id go
            // into the audit, which is what rollback later uses to verify ownership.
            var artifact=_packages.Create(new TreatmentRoundPackageRequest(
                loopId,roundId,attempt,level,request.BasePackagePath,currentFindingIds,
                roundMethodIds,previousRoundId,previousOutcome,priorActionIds)
            {SituationIds=situationIds,EvidenceIds=evidenceIds});
            var context=new CwdTreatmentBoxContext(
                attempt,level,previousRoundId,previousOutcome,priorActionIds)
            {SituationIds=situationIds,EvidenceIds=evidenceIds};
            var roundRequest=new SingleRoundTreatmentRequest(
                request.BaseUrl,artifact.PackagePath,request.Date,roundId,
                currentFindingIds,roundMethodIds,context,true,artifact.PackageSha256);
            var outcome=await _rounds.RunAsync(roundRequest,cancellationToken);
            var roundAudit=CreateAudit(
                loopId,BomRepairTargetPolicy.BuildTargetId(request.Date),attempt,level,
                previousRoundId,previousOutcome,priorActionIds,artifact.PackagePath,
                artifact.PackageSha256,artifact.OperationId,artifact.RollbackStatus,
                currentFindingIds,roundMethodIds,safety.DeferredMethodIds,
                situationIds,evidenceIds,outcome);
            // Every round is audited and offered to the experience store before its outcome
            // decides whether the loop stops.
            _audit.AppendRound(roundAudit);
            RecordExperience(roundAudit,outcome);

            // For a fresh round the wait is measured from this round's own audit time.
            if(outcome.State==SingleRoundTreatmentState.AwaitingResult&&_recovery is not null)
            {
                var decision=await HandleAwaitingAsync(
                    request,roundRequest,roundAudit,roundAudit.CreatedAt,cancellationToken);
                if(decision.Terminal is not null)return decision.Terminal;
                outcome=decision.Outcome!;
            }
            if(outcome.State!=SingleRoundTreatmentState.StillPresent)
                return ResultForOutcome(loopId,attempt,outcome);
            // A diagnostic disagreement is only considered when the finding is still present, and
            // it stops the loop for owner review instead of escalating.
            if(outcome.HasDiagnosticDisagreement)return Result(loopId,
                TreatmentLoopState.NeedsOwnerConfirmation,attempt,
                "diagnostic_disagreement_requires_owner_review");
            if(attempt>=request.MaxRounds)return Result(loopId,
                TreatmentLoopState.Exhausted,attempt,"automatic_round_limit_reached");
            // The carried-forward state for the next attempt: this round becomes the previous one,
            // and its reported actions and remaining findings feed the next package.
            previousRoundId=roundId;previousOutcome="StillPresent";
            priorActionIds=ResolvePriorActionIds(outcome);
            currentFindingIds=ResolveRemainingFindingIds(outcome,currentFindingIds);
            attempt++;
        }
        return Result(loopId,TreatmentLoopState.Exhausted,request.MaxRounds,
            "automatic_round_limit_reached");
    }

    /// <summary>
    /// Returns either an outcome for the caller's continuation checks or a terminal result, never
    /// both. Callers invoke it only when _recovery is set and read Outcome when Terminal is null.
    /// </summary>
    private async Task<AwaitingDecision> HandleAwaitingAsync(
        TreatmentLoopRequest request,SingleRoundTreatmentRequest roundRequest,
        TreatmentRoundAuditEntry auditEntry,DateTimeOffset pendingSince,
        CancellationToken cancellationToken)
    {
        var recovery=await _recovery!.MonitorAndRecoverAsync(new ConversationRecoveryContext(
            request.BaseUrl,request.Date,auditEntry.LoopId,auditEntry.TargetId,
            auditEntry.RoundId,pendingSince),cancellationToken);
        if(recovery.State==StalledConversationRecoveryState.ResultAvailable)
        {
            // When the result is available the round is received again and audited as a separate entry
            // under the same RoundId and Attempt. The outcome then goes through the usual
            // continuation checks.
            var receiveAgain=await _rounds.ResumeAsync(roundRequest,cancellationToken);
            // The re-received audit entry copies every field of the awaiting entry except the
            // outcome and the creation time.
            var retryAudit=CreateAudit(auditEntry.LoopId,auditEntry.TargetId,
                auditEntry.Attempt,auditEntry.EscalationLevel,auditEntry.PreviousRoundId,
                auditEntry.PreviousOutcome,auditEntry.PriorActionIds,auditEntry.PackagePath,
                auditEntry.PackageSha256,auditEntry.OperationId,auditEntry.ArtifactRollbackStatus,
                auditEntry.FindingIds,auditEntry.MethodIds,auditEntry.DeferredMethodIds,
                auditEntry.SituationIds,auditEntry.EvidenceIds,receiveAgain);
            _audit.AppendRound(retryAudit);
            RecordExperience(retryAudit,receiveAgain);
            return new(receiveAgain,null);
        }
        // Stall outcomes other than an available result end the loop. Recovered, still-active and
        // not-applicable states stay AwaitingResult so the loop can be resumed later.
        var state=recovery.State switch
        {
            StalledConversationRecoveryState.RecoveredAwaitingResult=>TreatmentLoopState.AwaitingResult,StalledConversationRecoveryState.Active=>TreatmentLoopState.AwaitingResult,
            StalledConversationRecoveryState.NotApplicable=>TreatmentLoopState.AwaitingResult,
            StalledConversationRecoveryState.Unknown=>TreatmentLoopState.Unknown,
            _=>TreatmentLoopState.Failed
        };
        return new(null,Result(auditEntry.LoopId,state,auditEntry.Attempt,recovery.Reason));
    }
    private DateTimeOffset ResolvePendingSince(string loopId,string roundId,DateTimeOffset fallback)
    {
        // State is matched as the enum name string that CreateAudit writes, compared ordinally.
        var times=_audit.ReadRounds(loopId)
            .Where(entry=>string.Equals(entry.RoundId,roundId,StringComparison.Ordinal))
            .Where(entry=>string.Equals(entry.State,nameof(SingleRoundTreatmentState.AwaitingResult),StringComparison.Ordinal))
            .Select(entry=>entry.CreatedAt).ToArray();
        return times.Length==0?fallback:times.Min();
    }
    /// <summary>
    /// Each recovery record contributes at most two fixed action ids, deduplicated across records.
    /// Three records with a verified stop therefore yield a single stop id.
    /// </summary>
    private IReadOnlyList<string> RecoveryActionIds(string loopId)
    {
        if(_recoveryStore is null)return Array.Empty<string>();
        return _recoveryStore.ReadRecoveries(loopId)
            .SelectMany(entry=>
            {
                var actions=new List<string>(2);
                if(entry.StopVerified)actions.Add("codex.conversation.stop");
                if(entry.ContinueAccepted)actions.Add("codex.conversation.continue");
                return actions;
            })
            .Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Any single-round state not listed maps to Failed, and the round's reason is passed through
    /// unchanged.
    /// </summary>
    private TreatmentLoopResult ResultForOutcome(string loopId,int attempt,SingleRoundTreatmentResult outcome)
    {var state=outcome.State switch{
        SingleRoundTreatmentState.Resolved=>TreatmentLoopState.Resolved,
        SingleRoundTreatmentState.AwaitingResult=>TreatmentLoopState.AwaitingResult,
        SingleRoundTreatmentState.NeedsOwnerConfirmation=>TreatmentLoopState.NeedsOwnerConfirmation,
        SingleRoundTreatmentState.Unknown=>TreatmentLoopState.Unknown,
        SingleRoundTreatmentState.StillPresent=>TreatmentLoopState.StillPresent,_=>TreatmentLoopState.Failed};
    return Result(loopId,state,attempt,outcome.Reason);}
    /// <summary>
    /// Re-reads the loop's full audit on every call, so the result carries all rounds, including
    /// resumed and re-received entries.
    /// </summary>
    private TreatmentLoopResult Result(string loopId,TreatmentLoopState state,int attempts,string reason)
    =>new(state,loopId,attempts,reason,_audit.ReadRounds(loopId));

    private static TreatmentRoundAuditEntry CreateAudit(string loopId,string targetId,int attempt,
        string escalationLevel,string previousRoundId,string previousOutcome,
        IReadOnlyList<string> priorActionIds,string packagePath,string packageSha256,string operationId,
        string artifactRollbackStatus,IReadOnlyList<string> findingIds,IReadOnlyList<string> methodIds,
        IReadOnlyList<string> deferredMethodIds,IReadOnlyList<string> situationIds,
        IReadOnlyList<string> evidenceIds,SingleRoundTreatmentResult outcome)
    {
        var result=outcome.ReceiveResult?.Result;
        // Uses the verification's remaining ids when there are any, otherwise the box result's
        // remaining issue ids, otherwise an empty list. For example, an empty verification with a
        // reported issue F3 gives ["F3"].
        var remaining=outcome.Verification?.RemainingFindingIds.Count>0
            ? outcome.Verification.RemainingFindingIds
            : result?.RemainingIssues.Select(issue=>issue.FindingId).ToArray()
              ?? Array.Empty<string>();
        // Missing send or receive results are recorded as false, an empty string or 0 rather than
        // null.
        return new()
        {CreatedAt=DateTimeOffset.Now,LoopId=loopId,TargetId=targetId,
        RoundId=$"{loopId}-{attempt:000}",Attempt=attempt,EscalationLevel=escalationLevel,
        PreviousRoundId=previousRoundId,PreviousOutcome=previousOutcome,
        PriorActionIds=priorActionIds,PackagePath=packagePath,
        PackageFileName=Path.GetFileName(packagePath),PackageSha256=packageSha256,
        OperationId=operationId,ArtifactRollbackStatus=artifactRollbackStatus,
        FindingIds=findingIds,MethodIds=methodIds,DeferredMethodIds=deferredMethodIds,
        SituationIds=situationIds,EvidenceIds=evidenceIds,
        State=outcome.State.ToString(),Reason=outcome.Reason,
        DispatchActionExecuted=outcome.SendResult?.ActionExecuted??false,
        DispatchDecision=outcome.SendResult?.Decision??"",
        DispatchStatusCode=outcome.SendResult?.StatusCode??0,
        ReceiveStatusCode=outcome.ReceiveResult?.StatusCode??0,
        BoxStatus=result?.Status??"",ActionsTaken=result?.ActionsTaken??Array.Empty<CwdTreatmentBoxAction>(),
        DiagnosisReviews=result?.DiagnosisReviews??Array.Empty<CwdDiagnosisReview>(),
        ReusableLessons=result?.ReusableLessons??Array.Empty<CwdReusableLesson>(),RemainingFindingIds=remaining,
        VerificationReason=outcome.Verification?.Reason??"",
        RollbackNotes=result?.RollbackNotes??""};
    }

    /// <summary>
    /// Takes every reported action id regardless of its outcome, unlike rollback, which uses only
    /// completed ones. They are deduplicated case-insensitively and capped at MaxItems, and a
    /// missing receive result gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolvePriorActionIds(SingleRoundTreatmentResult outcome)
        =>outcome.ReceiveResult?.Result?.ActionsTaken.Select(action=>action.ActionId)
        .Distinct(StringComparer.OrdinalIgnoreCase).Take(CwdTreatmentBoxProtocol.MaxItems).ToArray()??Array.Empty<string>();

    /// <summary>
    /// An empty verification list keeps the previous findings, so a StillPresent round without
    /// remaining ids sends the same findings again.
    /// </summary>
    private static IReadOnlyList<string> ResolveRemainingFindingIds(
        SingleRoundTreatmentResult outcome,IReadOnlyList<string> fallback)
        =>outcome.Verification?.RemainingFindingIds.Count>0
            ? outcome.Verification.RemainingFindingIds
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(CwdTreatmentBoxProtocol.MaxItems).ToArray()
            : fallback;
    private void RecordExperience(TreatmentRoundAuditEntry auditEntry,SingleRoundTreatmentResult outcome)
    {
        var result=outcome.ReceiveResult?.Result;
        // Records only adjudicated results that contain diagnosis reviews, and only when an
        // experience store is configured.
        if(_experienceStore is null||result is null||!outcome.AdjudicationValid||result.DiagnosisReviews.Count==0)return;
        var reasonCode=outcome.Verification?.Reason??outcome.Reason;
        // A reason code that does not fit the correlation-id format is replaced by a fixed
        // placeholder. Every record written here has UploadEligible set to false.
        if(!CwdTreatmentBoxProtocol.IsValidCorrelationId(reasonCode))reasonCode="unclassified_result";
        _experienceStore.TryAppend(new TreatmentExperienceRecord
        {
            CreatedAt=DateTimeOffset.Now,ProtocolVersion=result.ProtocolVersion,
            RuleVersion="2026.07.17.1",TargetId=auditEntry.TargetId,
            LoopId=auditEntry.LoopId,RoundId=auditEntry.RoundId,Attempt=auditEntry.Attempt,
            SituationIds=auditEntry.SituationIds,FindingIds=auditEntry.FindingIds,
            EvidenceIds=auditEntry.EvidenceIds,RecommendedMethodIds=auditEntry.MethodIds,
            DiagnosisReviews=result.DiagnosisReviews,ActionsTaken=result.ActionsTaken,
            RemainingFindingIds=auditEntry.RemainingFindingIds,
            ReusableLessons=result.ReusableLessons,
            VerificationState=outcome.State.ToString(),
            VerificationReasonCode=reasonCode,UploadEligible=false
        });
    }
    /// <summary>
    /// Attempt 1 maps to baseline and attempt 2 to corrective. Attempts 3 and above, and any other
    /// value, map to the final safe boundary.
    /// </summary>
    private static string EscalationLevel(int attempt)=>attempt switch
    {1=>"baseline",2=>"corrective",
     _=>"final_safe_boundary"};
    /// <summary>
    /// Requires an absolute base URL, a non-blank package path, MaxRounds from 1 to
    /// MaxAutomaticRounds, and from 1 to MaxItems findings, each a valid correlation id. Its
    /// exceptions surface as Failed results from RunAsync.
    /// </summary>
    private static void Validate(TreatmentLoopRequest request)
    {ArgumentNullException.ThrowIfNull(request);
     if(!Uri.TryCreate(request.BaseUrl,UriKind.Absolute,out _)||
        string.IsNullOrWhiteSpace(request.BasePackagePath)||
        request.MaxRounds is<1 or>TreatmentLoopLimits.MaxAutomaticRounds||request.FindingIds.Count==0||request.FindingIds.Count>CwdTreatmentBoxProtocol.MaxItems||
        request.FindingIds.Any(id=>!CwdTreatmentBoxProtocol.IsValidCorrelationId(id)))
        throw new ArgumentException("Treatment loop request is invalid.",nameof(request));}
    /// <summary>
    /// "L" plus a 17-digit UTC timestamp plus "-" is 19 characters, and the cut to 34 keeps the
    /// first 15 hex characters of the GUID.
    /// </summary>
    private static string CreateLoopId()
        =>$"L{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}"[..34];

    /// <summary>
    /// A situation is kept for the round when it is evidence-ready and shares at least one finding
    /// with the current list, compared case-insensitively.
    /// </summary>
    private static IReadOnlyList<TreatmentSituationAssessment> ResolveRoundSituations(
        IReadOnlyList<TreatmentSituationAssessment> situations,IReadOnlyList<string> findingIds)
    {
        var current=findingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return situations.Where(situation=>situation.IsEvidenceReady
            && situation.FindingIds.Any(current.Contains)).ToArray();
    }
    /// <summary>
    /// Exactly one of the two values is set by HandleAwaitingAsync.
    /// </summary>
    private sealed record AwaitingDecision(
        SingleRoundTreatmentResult? Outcome,
        TreatmentLoopResult? Terminal);
}
