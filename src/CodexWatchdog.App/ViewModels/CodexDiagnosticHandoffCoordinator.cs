/*
 * Carries a diagnostic package to a Codex target in two phases. StartAsync validates and exports
 * the package, resolves a route, and stops at Exported when the route is unavailable or the send
 * is rejected, or at NeedsUserConfirmation when the call is not user-initiated; otherwise it
 * dispatches a request tied to the artifact's hash and returns a session. CheckAsync later takes
 * that session, re-checks that its package, artifact, target and request still agree, polls the
 * channel for a receipt and parses it against the original request. Only a terminal receipt leads
 * to a fresh adjudication from the verifier, which must match the same problem and rule version
 * and fall within a time window. Every timestamp comes from the injected TimeProvider.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Coordinates the diagnostic packet/receipt path.  It deliberately accepts no
/// slash command, operation text, tool call, or action authority.
/// </summary>
public sealed class CodexDiagnosticHandoffCoordinator
{
    private readonly ICodexDiagnosticArtifactStore _artifactStore;
    private readonly ICodexDiagnosticChannel _channel;
    private readonly ICodexDiagnosticVerifier _verifier;
    private readonly TimeProvider _timeProvider;

    public CodexDiagnosticHandoffCoordinator(
        ICodexDiagnosticArtifactStore artifactStore,
        ICodexDiagnosticChannel channel,
        ICodexDiagnosticVerifier verifier,
        TimeProvider? timeProvider = null)
    {
        _artifactStore = artifactStore
            ?? throw new ArgumentNullException(nameof(artifactStore));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        // Without a provider the system clock is used; any other provider can replace it.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<CodexDiagnosticStartResult> StartAsync(
        CodexDiagnosticPackage package,
        bool userInitiated,
        CancellationToken cancellationToken)
    {
        // An invalid package throws here, before anything is exported.
        CodexDiagnosticPackageFactory.Validate(package);
        // Export happens before route resolution, so every StartAsync result that does not throw
        // carries the exported artifact.
        CodexDiagnosticArtifact artifact = await _artifactStore
            .ExportAsync(package, cancellationToken);
        CodexDiagnosticRouteResolution resolution = await _channel
            .ResolveTargetAsync(package.TargetId, cancellationToken);
        // A blank route reason is replaced by a fixed code so the result always has a reason.
        if (!resolution.Available || resolution.Target is null)
        {
            return new CodexDiagnosticStartResult(
                CodexDiagnosticHandoffState.Exported,
                string.IsNullOrWhiteSpace(resolution.Reason)
                    ? "cwd_diagnostic_route_unavailable" : resolution.Reason,
                artifact,
                null);
        }
        // Even with a usable route, a call that is not user-initiated stops before dispatch.
        if (!userInitiated)
        {
            return new CodexDiagnosticStartResult(
                CodexDiagnosticHandoffState.NeedsUserConfirmation,
                "cwd_diagnostic_user_confirmation_required",
                artifact,
                null);
        }

        // The request carries the artifact's SHA-256, linking any later receipt to the exported
        // bytes.
        CwdDiagnosticBoxRequest request = CwdDiagnosticBoxProtocol
            .CreateRequest(package, artifact.PackageSha256);
        CodexDiagnosticDispatchResult dispatch = await _channel.DispatchAsync(
            resolution.Target,
            artifact,
            request,
            userInitiated: true,
            cancellationToken);
        // A rejected dispatch falls back to Exported with no session, so there is nothing to poll.
        if (!dispatch.Accepted)
        {
            return new CodexDiagnosticStartResult(
                CodexDiagnosticHandoffState.Exported,
                string.IsNullOrWhiteSpace(dispatch.Reason)
                    ? "cwd_diagnostic_send_unknown" : dispatch.Reason,
                artifact,
                null);
        }

        // AcceptedAt is stamped only after the dispatch was accepted; IsValidSession later rejects
        // a value more than 5 s past its check time.
        var session = new CodexDiagnosticHandoffSession(
            package,
            artifact,
            resolution.Target,
            request,
            _timeProvider.GetUtcNow());
        return new CodexDiagnosticStartResult(
            CodexDiagnosticHandoffState.AwaitingReceipt,
            "cwd_diagnostic_send_accepted_awaiting_receipt",
            artifact,
            session);
    }

    public async Task<CodexDiagnosticCheckResult> CheckAsync(
        CodexDiagnosticHandoffSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        DateTimeOffset checkedAt = _timeProvider.GetUtcNow();
        // An inconsistent session returns without contacting the channel.
        if (!IsValidSession(session, checkedAt))
        {
            return Result(CodexDiagnosticHandoffState.ReceiptInvalid,
                "cwd_diagnostic_session_invalid");
        }

        CodexDiagnosticReceiveResult response = await _channel.ReceiveAsync(
            session.Target,
            session.Request,
            cancellationToken);
        // A pending receipt keeps the handoff in AwaitingReceipt, and the caller may check again
        // later.
        if (response.Pending)
        {
            return Result(CodexDiagnosticHandoffState.AwaitingReceipt,
                string.IsNullOrWhiteSpace(response.Reason)
                    ? "cwd_diagnostic_receipt_pending" : response.Reason);
        }
        CwdDiagnosticBoxReceipt? receipt = null;
        string? parseError = "";
        // A non-empty channel reason counts as a failure even when a body is present, and that
        // reason is the one reported; otherwise the parser's error code is used.
        if (!string.IsNullOrEmpty(response.Reason) ||
            !CwdDiagnosticBoxProtocol.TryParseReceipt(
                response.Body,
                session.Request,
                out receipt,
                out parseError) ||
            receipt is null)
        {
            return Result(
                CodexDiagnosticHandoffState.ReceiptInvalid,
                BlankTo(response.Reason, parseError!));
        }
        // Receipts without a terminal decision are returned as they are and never reach the
        // verifier.
        if (!RequiresFreshVerification(receipt))
        {
            return new CodexDiagnosticCheckResult(
                CodexDiagnosticHandoffState.VerificationUnknown,
                "cwd_diagnostic_receipt_not_terminal",
                receipt,
                null,
                false);
        }

        // The minimum is taken after the receipt is parsed, so an adjudication evaluated earlier
        // than this moment is refused as stale.
        DateTimeOffset minimumEvaluatedAt = _timeProvider.GetUtcNow();
        var verification = new CodexDiagnosticVerificationRequest(
            session.Package.ProblemId,
            session.Package.RuleVersion,
            minimumEvaluatedAt,
            session.Package.RequiredEvidenceIds,
            receipt);
        ProblemAdjudicationResult adjudication = await _verifier
            .VerifyAsync(verification, cancellationToken);
        // A third clock reading, taken after verification, sets the upper bound on EvaluatedAt.
        if (!IsFreshSameRuleVerification(
                verification,
                adjudication,
                _timeProvider.GetUtcNow()))
        {
            return new CodexDiagnosticCheckResult(
                CodexDiagnosticHandoffState.VerificationUnknown,
                "cwd_diagnostic_verification_invalid",
                receipt,
                adjudication,
                false);
        }

        // Unresolved means the problem remains and sets the final flag; any other state leaves
        // recovery unestablished.
        return adjudication.State switch
        {
            ProblemAdjudicationState.Resolved => new CodexDiagnosticCheckResult(
                CodexDiagnosticHandoffState.Resolved,
                "cwd_diagnostic_fresh_recovery_verified",
                receipt,
                adjudication,
                false),
            ProblemAdjudicationState.Unresolved =>
                new CodexDiagnosticCheckResult(
                    CodexDiagnosticHandoffState.Unresolved,
                    "cwd_diagnostic_fresh_problem_remains",
                    receipt,
                    adjudication,
                    true),
            _ => new CodexDiagnosticCheckResult(
                CodexDiagnosticHandoffState.VerificationUnknown,
                "cwd_diagnostic_recovery_not_established",
                receipt,
                adjudication,
                false)
        };
    }

    /// <summary>
    /// Only a receipt with a decision (not insufficient_evidence) that needs no owner confirmation
    /// and reports a terminal result (change_reported, unable_to_resolve or no_change_required)
    /// triggers a fresh re-check; anything else stays VerificationUnknown.
    /// </summary>
    private static bool RequiresFreshVerification(
        CwdDiagnosticBoxReceipt receipt) =>
        receipt.Decision != CodexDiagnosticDecision.InsufficientEvidence &&
        !receipt.NeedsOwnerConfirmation &&
        receipt.ReportedResult is CodexReportedDiagnosticResult.ChangeReported or
            CodexReportedDiagnosticResult.UnableToResolve or
            CodexReportedDiagnosticResult.NoChangeRequired;

    /// <summary>
    /// Package validation and request serialization are reused as checks, and only
    /// ArgumentException from them is turned into false. After that every id must match ordinally
    /// across package, artifact, request and target, evidence ids must match in the same order, and
    /// AcceptedAt may be at most 5 s later than checkedAt: 4 s passes, 6 s fails.
    /// </summary>
    private static bool IsValidSession(
        CodexDiagnosticHandoffSession session,
        DateTimeOffset checkedAt)
    {
        try
        {
            CodexDiagnosticPackageFactory.Validate(session.Package);
            _ = CwdDiagnosticBoxProtocol.SerializeRequest(session.Request);
        }
        catch (ArgumentException)
        {
            return false;
        }
        return session.AcceptedAt <= checkedAt + TimeSpan.FromSeconds(5) &&
            string.Equals(
                session.Package.PackageId,
                session.Artifact.PackageId,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Package.PackageId,
                session.Request.PackageId,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Artifact.PackageSha256,
                session.Request.PackageSha256,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Package.TargetId,
                session.Target.TargetId,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Package.TargetId,
                session.Request.TargetId,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Package.ProblemId,
                session.Request.ProblemId,
                StringComparison.Ordinal) &&
            string.Equals(
                session.Package.RuleVersion,
                session.Request.RuleVersion,
                StringComparison.Ordinal) &&
            session.Package.Attempt == session.Request.Attempt &&
            session.Package.RequiredEvidenceIds.SequenceEqual(
                session.Request.EvidenceIds,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The adjudication must name the requested problem and rule version, have an EvaluatedAt
    /// between MinimumEvaluatedAt and checkedAt plus FutureTolerance, and use safe ids for problem,
    /// rule version and reason code.
    /// </summary>
    private static bool IsFreshSameRuleVerification(
        CodexDiagnosticVerificationRequest request,
        ProblemAdjudicationResult verification,
        DateTimeOffset checkedAt)
    {
        if (!string.Equals(
                verification.ProblemId,
                request.ProblemId,
                StringComparison.Ordinal) ||
            !string.Equals(
                verification.RuleVersion,
                request.RuleVersion,
                StringComparison.Ordinal) ||
            verification.EvaluatedAt < request.MinimumEvaluatedAt ||
            verification.EvaluatedAt > checkedAt + CodexDiagnosticPackageFactory.FutureTolerance ||
            !CodexDiagnosticPackageFactory.IsSafeId(verification.ProblemId) ||
            !CodexDiagnosticPackageFactory.IsSafeId(verification.RuleVersion) ||
            !CodexDiagnosticPackageFactory.IsSafeId(verification.ReasonCode))
        {
            return false;
        }
        IReadOnlyList<string>? evidenceIds = verification.EvidenceIds;
        // Evidence ids must be present, number from one to MaxItems, all be safe, and be distinct:
        // ["a","a"] fails because the distinct count 1 differs from 2.
        return evidenceIds is { Count: > 0 and <= CodexDiagnosticPackageFactory.MaxItems } &&
            verification.EvidenceIds.All(CodexDiagnosticPackageFactory.IsSafeId) &&
            verification.EvidenceIds.Distinct(StringComparer.Ordinal).Count() ==
                verification.EvidenceIds.Count;
    }

    /// <summary>
    /// Builds a result with no receipt, no adjudication and the final flag false.
    /// </summary>
    private static CodexDiagnosticCheckResult Result(
        CodexDiagnosticHandoffState state,
        string reason) =>
        new(state, reason, null, null, false);

    /// <summary>
    /// Whitespace-only values count as blank and take the fallback.
    /// </summary>
    private static string BlankTo(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
