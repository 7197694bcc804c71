/*
 * Classifies one observation of an official Codex signal (thread status, turn status, Codex error
 * or app-server transport error) into an evidence mapping. Map rejects incomplete observations,
 * then dispatches on the signal kind to a per-kind mapper that matches the value by exact,
 * case-sensitive string. Recognised values go through Available, or through Failure for error
 * conditions, and get the OfficialDirect tier with a role, disposition and reason code. Anything
 * unrecognised or malformed goes through Unavailable and gets the Unavailable tier with no
 * failure, malfunction or retry flag. Result is the one place that assembles the returned record.
 */
namespace CodexWatchdog.Core;

public static class CodexOfficialEvidenceMapper
{
    /// <summary>
    /// A transport error is accepted only when both this exact message and the RPC code below
    /// match.
    /// </summary>
    private const string AppServerOverloadMessage =
        "Server overloaded; retry later.";
    private const int AppServerOverloadCode = -32001;

    public static CodexOfficialEvidenceMapping Map(
        CodexOfficialObservation observation)
    {
        // Only a null observation throws; every other defect comes back as an Unavailable mapping
        // with a reason code.
        ArgumentNullException.ThrowIfNull(observation);

        if (string.IsNullOrWhiteSpace(observation.ProtocolVersion))
        {
            return Unavailable(observation, "protocol_version_missing");
        }

        if (observation.ObservedAt is null)
        {
            return Unavailable(observation, "observation_time_missing");
        }

        // A null status code does not match this pattern, so an observation with no status passes;
        // only a present value outside 100 to 599 is rejected.
        if (observation.HttpStatusCode is < 100 or > 599)
        {
            return Unavailable(observation, "http_status_invalid");
        }

        // Any signal kind other than the four handled here still returns a mapping rather than
        // throwing.
        return observation.SignalKind switch
        {
            CodexOfficialSignalKind.ThreadStatus => MapThreadStatus(observation),
            CodexOfficialSignalKind.TurnStatus => MapTurnStatus(observation),
            CodexOfficialSignalKind.CodexErrorInfo => MapCodexError(observation),
            CodexOfficialSignalKind.AppServerTransportError =>
                MapTransportError(observation),
            _ => Unavailable(observation, "official_signal_kind_unsupported")
        };
    }

    private static CodexOfficialEvidenceMapping MapThreadStatus(
        CodexOfficialObservation observation)
    {
        if (string.Equals(observation.Value, "active", StringComparison.Ordinal))
        {
            return MapActiveThread(observation);
        }

        // Active flags belong only to the active thread state, so on any other thread value their
        // presence makes the observation unusable, even when the value is known.
        if (observation.ActiveFlags is not null)
        {
            return Unavailable(observation, "active_flags_invalid");
        }

        // systemError is the only thread value marked as both an operation failure and a Codex
        // malfunction, and it is not retryable; notLoaded and idle only exclude a problem.
        return observation.Value switch
        {
            "notLoaded" => Available(
                observation,
                ProblemEvidenceRole.Exclusion,
                CodexOfficialDisposition.LifecycleState,
                "thread_not_loaded"),
            "idle" => Available(
                observation,
                ProblemEvidenceRole.Exclusion,
                CodexOfficialDisposition.LifecycleState,
                "thread_idle"),
            "systemError" => Available(
                observation,
                ProblemEvidenceRole.Condition,
                CodexOfficialDisposition.CodexSystemFailure,
                "thread_system_error",
                isOperationFailure: true,
                isCodexMalfunction: true),
            _ => Unavailable(observation, "official_value_unsupported")
        };
    }

    private static CodexOfficialEvidenceMapping MapActiveThread(
        CodexOfficialObservation observation)
    {
        // An active thread must report a flag list, though the list may be empty.
        if (observation.ActiveFlags is null)
        {
            return Unavailable(observation, "active_flags_missing");
        }

        var flags = observation.ActiveFlags;
        // Duplicate flags, compared case-sensitively, are rejected before the allowed-value check
        // runs.
        if (flags.Distinct(StringComparer.Ordinal).Count() != flags.Count)
        {
            return Unavailable(observation, "active_flags_invalid");
        }

        // Only the two waiting flags are recognised, and any other flag makes the whole
        // observation unsupported.
        if (flags.Any(flag => flag is not ("waitingOnApproval" or
                                         "waitingOnUserInput")))
        {
            return Unavailable(observation, "active_flag_unsupported");
        }

        var hasApproval = flags.Contains("waitingOnApproval", StringComparer.Ordinal);
        var hasUserInput = flags.Contains("waitingOnUserInput", StringComparer.Ordinal);
        // An empty flag list means the thread is working, not waiting.
        if (!hasApproval && !hasUserInput)
        {
            return Available(
                observation,
                ProblemEvidenceRole.Exclusion,
                CodexOfficialDisposition.ActiveWork,
                "thread_active");
        }

        // Both flags give the combined reason; for example, a list holding only waitingOnUserInput
        // yields thread_waiting_on_user_input.
        var reason = hasApproval
            ? hasUserInput
                ? "thread_waiting_on_approval_and_user_input"
                : "thread_waiting_on_approval"
            : "thread_waiting_on_user_input";
        return Available(
            observation,
            ProblemEvidenceRole.Exclusion,
            CodexOfficialDisposition.LegitimateWait,
            reason);
    }

    private static CodexOfficialEvidenceMapping MapTurnStatus(
        CodexOfficialObservation observation)
    {
        // Turn values never carry active flags, so any flags here make the observation unusable.
        if (observation.ActiveFlags is not null)
        {
            return Unavailable(observation, "active_flags_invalid");
        }

        // A completed turn is the only case in this mapper that gets the Contradiction role, which
        // counts against a problem rather than excluding it; failed is an operation failure but,
        // unlike the thread systemError case, not a Codex malfunction.
        return observation.Value switch
        {
            "inProgress" => Available(
                observation,
                ProblemEvidenceRole.Exclusion,
                CodexOfficialDisposition.ActiveWork,
                "turn_in_progress"),
            "completed" => Available(
                observation,
                ProblemEvidenceRole.Contradiction,
                CodexOfficialDisposition.Completed,
                "turn_completed"),
            "interrupted" => Available(
                observation,
                ProblemEvidenceRole.Exclusion,
                CodexOfficialDisposition.Interrupted,
                "turn_interrupted"),
            "failed" => Available(
                observation,
                ProblemEvidenceRole.Condition,
                CodexOfficialDisposition.TurnFailure,
                "turn_failed",
                isOperationFailure: true),
            _ => Unavailable(observation, "official_value_unsupported")
        };
    }

    private static CodexOfficialEvidenceMapping MapCodexError(
        CodexOfficialObservation observation)
    {
        // Codex error values never carry active flags either.
        if (observation.ActiveFlags is not null)
        {
            return Unavailable(observation, "active_flags_invalid");
        }

        // Every recognised error becomes a Condition that is an operation failure. The three
        // connection errors take their retry flag from the status code, so HttpConnectionFailed
        // with 503 is retryable, while with 404 or no status it is not.
        // ResponseTooManyFailedAttempts is never retryable, ActiveTurnNotSteerable always is, and
        // InternalServerError is the only one marked as a Codex malfunction.
        return observation.Value switch
        {
            "ContextWindowExceeded" => Failure(
                observation,
                CodexOfficialDisposition.ContextCapacity,
                "codex_error_context_window_exceeded"),
            "SessionBudgetExceeded" => Failure(
                observation,
                CodexOfficialDisposition.SessionBudgetLimit,
                "codex_error_session_budget_exceeded"),
            "UsageLimitExceeded" => Failure(
                observation,
                CodexOfficialDisposition.UsageLimit,
                "codex_error_usage_limit_exceeded"),
            "HttpConnectionFailed" => Failure(
                observation,
                CodexOfficialDisposition.RemoteTransportFailure,
                "codex_error_http_connection_failed",
                retryable: IsRemoteRetryable(observation.HttpStatusCode)),
            "ResponseStreamConnectionFailed" => Failure(
                observation,
                CodexOfficialDisposition.RemoteTransportFailure,
                "codex_error_response_stream_connection_failed",
                retryable: IsRemoteRetryable(observation.HttpStatusCode)),
            "ResponseStreamDisconnected" => Failure(
                observation,
                CodexOfficialDisposition.RemoteTransportFailure,
                "codex_error_response_stream_disconnected",
                retryable: IsRemoteRetryable(observation.HttpStatusCode)),
            "ResponseTooManyFailedAttempts" => Failure(
                observation,
                CodexOfficialDisposition.RemoteTransportFailure,
                "codex_error_response_too_many_failed_attempts"),
            "ActiveTurnNotSteerable" => Failure(
                observation,
                CodexOfficialDisposition.RequestConflict,
                "codex_error_active_turn_not_steerable",
                retryable: true),
            "BadRequest" => Failure(
                observation,
                CodexOfficialDisposition.RequestInvalid,
                "codex_error_bad_request"),
            "Unauthorized" => Failure(
                observation,
                CodexOfficialDisposition.AuthenticationFailure,
                "codex_error_unauthorized"),
            "SandboxError" => Failure(
                observation,
                CodexOfficialDisposition.SandboxFailure,
                "codex_error_sandbox"),
            "InternalServerError" => Failure(
                observation,
                CodexOfficialDisposition.CodexSystemFailure,
                "codex_error_internal_server",
                isCodexMalfunction: true),
            "Other" => Failure(
                observation,
                CodexOfficialDisposition.UnclassifiedFailure,
                "codex_error_other"),
            _ => Unavailable(observation, "official_value_unsupported")
        };
    }

    private static CodexOfficialEvidenceMapping MapTransportError(
        CodexOfficialObservation observation)
    {
        // Both the RPC code and the exact message must match; the same code with another message,
        // or the reverse, is unsupported rather than a failure.
        if (observation.RpcErrorCode != AppServerOverloadCode ||
            !string.Equals(
                observation.Value,
                AppServerOverloadMessage,
                StringComparison.Ordinal))
        {
            return Unavailable(observation, "transport_signature_unsupported");
        }

        // Backpressure is retryable but not counted as a Codex malfunction.
        return Failure(
            observation,
            CodexOfficialDisposition.AppServerBackpressure,
            "app_server_backpressure",
            retryable: true);
    }

    /// <summary>
    /// Fixes the Condition role and the operation-failure flag; callers name the optional flags
    /// because malfunction comes before retryable here.
    /// </summary>
    private static CodexOfficialEvidenceMapping Failure(
        CodexOfficialObservation observation,
        CodexOfficialDisposition disposition,
        string reasonCode,
        bool isCodexMalfunction = false,
        bool retryable = false) =>
        Available(
            observation,
            ProblemEvidenceRole.Condition,
            disposition,
            reasonCode,
            isOperationFailure: true,
            isCodexMalfunction,
            retryable);

    /// <summary>
    /// Gives the OfficialDirect tier, while role and disposition come from the caller and the flags
    /// default to false for non-failure states.
    /// </summary>
    private static CodexOfficialEvidenceMapping Available(
        CodexOfficialObservation observation,
        ProblemEvidenceRole role,
        CodexOfficialDisposition disposition,
        string reasonCode,
        bool isOperationFailure = false,
        bool isCodexMalfunction = false,
        bool retryable = false) =>
        Result(
            observation,
            ProblemEvidenceTier.OfficialDirect,
            role,
            disposition,
            reasonCode,
            isOperationFailure,
            isCodexMalfunction,
            retryable);

    /// <summary>
    /// Every rejected observation shares this shape, so only the reason code tells the cases apart;
    /// consumers can recognise them by the Unavailable tier or the Unsupported disposition.
    /// </summary>
    private static CodexOfficialEvidenceMapping Unavailable(
        CodexOfficialObservation observation,
        string reasonCode) =>
        Result(
            observation,
            ProblemEvidenceTier.Unavailable,
            ProblemEvidenceRole.Condition,
            CodexOfficialDisposition.Unsupported,
            reasonCode,
            isOperationFailure: false,
            isCodexMalfunction: false,
            retryable: false);

    /// <summary>
    /// Copies the observation's ids, time, status and RPC code into the mapping and labels the
    /// evidence reference metadata_only.
    /// </summary>
    private static CodexOfficialEvidenceMapping Result(
        CodexOfficialObservation observation,
        ProblemEvidenceTier tier,
        ProblemEvidenceRole role,
        CodexOfficialDisposition disposition,
        string reasonCode,
        bool isOperationFailure,
        bool isCodexMalfunction,
        bool retryable) =>
        new(
            new ProblemEvidenceReference(
                observation.EvidenceId,
                observation.SourceId,
                tier,
                role,
                observation.ObservedAt,
                "metadata_only"),
            observation.ProtocolVersion!,
            disposition,
            reasonCode,
            isOperationFailure,
            isCodexMalfunction,
            retryable,
            observation.HttpStatusCode,
            observation.RpcErrorCode);

    /// <summary>
    /// 408, 429 and any 5xx status are retryable; a null or any other status is not, so 404 gives
    /// false and 502 gives true.
    /// </summary>
    private static bool IsRemoteRetryable(int? httpStatusCode) =>
        httpStatusCode is 408 or 429 or >= 500 and <= 599;
}
