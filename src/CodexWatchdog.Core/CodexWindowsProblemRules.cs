/*
 * Turns observations about the local Codex/Node service into adjudicated problem results for three
 * problems: resource pressure, a hung window, and stalled conversation progress. Each public
 * evaluator validates its options, then checks identity, enum validity, conflicting signals and
 * missing evidence in a fixed order, returning at the first gate that fails. Surviving evidence is
 * packed into ProblemEvidenceReference items and passed to the private Evaluate, which builds a
 * contract and request for ProblemAdjudicationPolicy.Evaluate and wraps the verdict with the
 * evidence and a classification code. Rejection paths go through Unavailable, which yields a
 * single Unavailable-tier condition with no persistence window. CodexWindowsRuleOptions supplies
 * the freshness and persistence windows, and ResourcePressureObservation carries the resource
 * inputs.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Problem-first Windows resource and host rules: exact pressure/impact
/// and response-time evidence for the local Codex/Node service.
/// </summary>
public static class CodexWindowsProblemRules
{
    /// <summary>
    /// Stamped into every contract built by Evaluate, so every result from this class carries the
    /// same rule version.
    /// </summary>
    private const string RuleVersion = "2026.07.30.1";
    /// <summary>
    /// Each result's contract carries exactly one of these three problem IDs, chosen by the public
    /// method that produced it.
    /// </summary>
    private const string ResourceProblemId = "problem.windows.resource_pressure";
    private const string WindowHangProblemId = "problem.windows.window_hang";
    private const string ConversationProblemId = "problem.codex.conversation_progress";

    /// <summary>Evaluates CPU/RAM pressure against the same local Codex/Node service subject.</summary>
    public static ScientificProblemRuleResult EvaluateResourcePressure(
        ResourcePressureObservation observation,
        CodexWindowsRuleOptions? options = null)
    {
        // A null observation throws. Options are then defaulted and validated before the
        // observation is read, so an invalid custom profile throws even when identity is
        // unverified.
        ArgumentNullException.ThrowIfNull(observation);
        options ??= CodexWindowsRuleOptions.Default;
        options.Validate();
        // Identity is the first gate. An unverified subject is reported against the statistical
        // source, whatever the pressure states say.
        if (!observation.IdentityVerified)
        {
            return Unavailable(
                ResourceProblemId,
                "ev.windows.resource.condition",
                observation.StatisticalSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "resource_identity_unverified");
        }
        // Enum.IsDefined rejects values cast from integers outside the declared RuleEvidenceState
        // members, so later equality checks only see named states.
        if (!Enum.IsDefined(observation.StatisticalDeviation)
            || !Enum.IsDefined(observation.ExactSystemPressure)
            || !Enum.IsDefined(observation.ExactUserImpact))
        {
            return Unavailable(
                ResourceProblemId,
                "ev.windows.resource.condition",
                observation.StatisticalSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "resource_evidence_invalid");
        }

        // Pressure counts as present if either the statistical deviation or the exact system
        // pressure is Observed; the exact-impact flag plays no part here.
        var pressureObserved = observation.StatisticalDeviation == RuleEvidenceState.Observed
            || observation.ExactSystemPressure == RuleEvidenceState.Observed;
        // Impact without any pressure signal is contradictory, so it is reported as a conflict
        // under the impact source rather than the statistical one.
        if (observation.ExactUserImpact == RuleEvidenceState.Observed && !pressureObserved)
        {
            return Unavailable(
                ResourceProblemId,
                "ev.windows.resource.condition",
                observation.ExactUserImpactSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "resource_evidence_conflict");
        }
        // With no pressure observed, any Unavailable pressure input makes the absence unprovable.
        // Only when neither input is Observed or Unavailable does the code go on to record an
        // exclusion.
        if (!pressureObserved)
        {
            if (observation.StatisticalDeviation == RuleEvidenceState.Unavailable
                || observation.ExactSystemPressure == RuleEvidenceState.Unavailable)
            {
                return Unavailable(
                    ResourceProblemId,
                    "ev.windows.resource.condition",
                    observation.StatisticalSourceId,
                    observation.ObservedAt,
                    observation.EvaluatedAt,
                    options.MaximumEvidenceAge,
                    "resource_evidence_unavailable");
            }

            // The exclusion is recorded under the exact-pressure source at the exact tier. The
            // caller's BaselineReady is passed through, but a baseline is not required.
            return Evaluate(
                ResourceProblemId,
                new[]
                {
                    Evidence(
                        "ev.windows.resource.condition",
                        observation.ExactSystemPressureSourceId,
                        ProblemEvidenceTier.ExactSystemImpact,
                        ProblemEvidenceRole.Exclusion,
                        observation.ObservedAt),
                },
                observation.EvaluatedAt,
                observation.FirstConditionObservedAt,
                observation.BaselineReady,
                false,
                options.MaximumEvidenceAge,
                options.ResourcePersistence,
                "resource_pressure_not_observed");
        }

        // Exact pressure takes precedence: when both pressure signals are Observed, the condition
        // uses the exact source and tier, and the statistical signal is dropped.
        var exactPressure = observation.ExactSystemPressure == RuleEvidenceState.Observed;
        var conditionSourceId = exactPressure
            ? observation.ExactSystemPressureSourceId
            : observation.StatisticalSourceId;
        // Condition and impact must come from different sources. The comparison is ordinal and
        // case-sensitive, so "A" and "a" count as independent. This check runs only when the
        // condition is exact pressure.
        if (exactPressure && observation.ExactUserImpact == RuleEvidenceState.Observed
            && string.Equals(
                conditionSourceId,
                observation.ExactUserImpactSourceId,
                StringComparison.Ordinal))
        {
            return Unavailable(
                ResourceProblemId,
                "ev.windows.resource.condition",
                conditionSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "resource_independence_missing");
        }

        // The tier follows the chosen source, so a statistical condition is never labelled as
        // exact system impact.
        var conditionTier = exactPressure
            ? ProblemEvidenceTier.ExactSystemImpact
            : ProblemEvidenceTier.StatisticalDeviation;
        // The condition reference is always first in the list, and Evaluate copies this order into
        // the contract's evidence IDs.
        var evidence = new List<ProblemEvidenceReference>
        {
            Evidence(
                "ev.windows.resource.condition",
                conditionSourceId,
                conditionTier,
                ProblemEvidenceRole.Condition,
                observation.ObservedAt),
        };
        // Impact adds a second reference with the Impact role. For example, exact pressure plus
        // impact gives two IDs in the contract: the condition, then the impact.
        if (observation.ExactUserImpact == RuleEvidenceState.Observed)
        {
            evidence.Add(Evidence(
                "ev.windows.resource.impact",
                observation.ExactUserImpactSourceId,
                ProblemEvidenceTier.ExactSystemImpact,
                ProblemEvidenceRole.Impact,
                observation.ObservedAt));
        }

        // Traced: exact pressure with impact gives "resource_exact_pressure_with_impact"; exact
        // pressure alone gives "resource_exact_pressure"; a statistical deviation gives
        // "resource_statistical_deviation" whether or not impact is present.
        var code = exactPressure
            ? observation.ExactUserImpact == RuleEvidenceState.Observed
                ? "resource_exact_pressure_with_impact"
                : "resource_exact_pressure"
            : "resource_statistical_deviation";
        // The baseline is required only for a statistical condition (!exactPressure), so exact
        // pressure can be adjudicated before the resource profile is ready.
        return Evaluate(
            ResourceProblemId,
            evidence,
            observation.EvaluatedAt,
            observation.FirstConditionObservedAt,
            observation.BaselineReady,
            !exactPressure,
            options.MaximumEvidenceAge,
            options.ResourcePersistence,
            code);
    }

    /// <summary>
    /// Evaluates the Windows hung-window state together with a bounded
    /// interaction timeout; a lone signal is evaluated as single-source.
    /// </summary>
    public static ScientificProblemRuleResult EvaluateWindowHang(
        WindowHangObservation observation,
        CodexWindowsRuleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(observation);
        options ??= CodexWindowsRuleOptions.Default;
        options.Validate();
        // An unverified window identity is reported against the hung-state source before any
        // signal is examined.
        if (!observation.IdentityVerified)
        {
            return Unavailable(
                WindowHangProblemId,
                "ev.windows.window_hang.condition",
                observation.WindowsHungStateSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "window_identity_unverified");
        }
        // Both signals must be named enum members; out-of-range casts stop here as invalid
        // evidence.
        if (!Enum.IsDefined(observation.WindowsHungState)
            || !Enum.IsDefined(observation.BoundedInteractionTimeout))
        {
            return Unavailable(
                WindowHangProblemId,
                "ev.windows.window_hang.condition",
                observation.WindowsHungStateSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "window_hang_evidence_invalid");
        }

        // Only Observed and NotObserved count as definite. Any other state, such as Unavailable,
        // is treated as neither present nor absent.
        var hungObserved = observation.WindowsHungState == RuleEvidenceState.Observed;
        var timeoutObserved = observation.BoundedInteractionTimeout == RuleEvidenceState.Observed;
        var hungNotObserved = observation.WindowsHungState == RuleEvidenceState.NotObserved;
        var timeoutNotObserved = observation.BoundedInteractionTimeout == RuleEvidenceState.NotObserved;
        // A definite disagreement (one signal Observed, the other NotObserved) is a conflict. Hung
        // Observed with the timeout Unavailable is not a conflict and continues as a single
        // signal.
        if ((hungObserved && timeoutNotObserved) || (hungNotObserved && timeoutObserved))
        {
            return Unavailable(
                WindowHangProblemId,
                "ev.windows.window_hang.condition",
                observation.WindowsHungStateSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "window_hang_evidence_conflict");
        }
        // Neither signal is Observed. Responsiveness is declared only when both are NotObserved;
        // one Unavailable signal with one NotObserved signal is reported as unavailable.
        if (!hungObserved && !timeoutObserved)
        {
            if (!hungNotObserved || !timeoutNotObserved)
            {
                return Unavailable(
                    WindowHangProblemId,
                    "ev.windows.window_hang.condition",
                    observation.WindowsHungStateSourceId,
                    observation.ObservedAt,
                    observation.EvaluatedAt,
                    options.MaximumEvidenceAge,
                    "window_hang_evidence_unavailable");
            }

            // Window rules always pass baselineReady true and baselineRequired false, so no
            // learned profile takes part in hang adjudication.
            return Evaluate(
                WindowHangProblemId,
                new[]
                {
                    Evidence(
                        "ev.windows.window_hang.condition",
                        observation.WindowsHungStateSourceId,
                        ProblemEvidenceTier.ExactSystemImpact,
                        ProblemEvidenceRole.Exclusion,
                        observation.ObservedAt),
                },
                observation.EvaluatedAt,
                observation.FirstConditionObservedAt,
                true,
                false,
                options.MaximumEvidenceAge,
                options.WindowHangPersistence,
                "window_responsive");
        }

        // Concordant signals must also be independent. If the hung state and the probe share a
        // source ID (ordinal comparison), the agreement is rejected.
        if (hungObserved && timeoutObserved
            && string.Equals(
                observation.WindowsHungStateSourceId,
                observation.InteractionProbeSourceId,
                StringComparison.Ordinal))
        {
            return Unavailable(
                WindowHangProblemId,
                "ev.windows.window_hang.condition",
                observation.WindowsHungStateSourceId,
                observation.ObservedAt,
                observation.EvaluatedAt,
                options.MaximumEvidenceAge,
                "window_hang_independence_missing");
        }
        // The condition takes the hung-state source when that signal is Observed; otherwise the
        // timeout is the lone signal and the probe source is used.
        var evidence = new List<ProblemEvidenceReference>
        {
            Evidence(
                "ev.windows.window_hang.condition",
                hungObserved
                    ? observation.WindowsHungStateSourceId
                    : observation.InteractionProbeSourceId,
                ProblemEvidenceTier.ExactSystemImpact,
                ProblemEvidenceRole.Condition,
                observation.ObservedAt),
        };
        // The probe is added as Impact only when both signals are Observed, so a single signal
        // produces a one-item evidence list.
        if (hungObserved && timeoutObserved)
        {
            evidence.Add(Evidence(
                "ev.windows.window_hang.impact",
                observation.InteractionProbeSourceId,
                ProblemEvidenceTier.ExactSystemImpact,
                ProblemEvidenceRole.Impact,
                observation.ObservedAt));
        }

        // The code passed here records whether the signals agreed. It stays on the result unless
        // the policy confirms the hang.
        var result = Evaluate(
            WindowHangProblemId,
            evidence,
            observation.EvaluatedAt,
            observation.FirstConditionObservedAt,
            true,
            false,
            options.MaximumEvidenceAge,
            options.WindowHangPersistence,
            hungObserved && timeoutObserved
                ? "window_hang_concordant"
                : "window_hang_single_signal");
        // A confirmed verdict replaces the code with "window_hang_confirmed", whether it came from
        // concordant or single-signal evidence. The with-expression returns a new record and
        // leaves the other members unchanged.
        if (result.Adjudication.State != ProblemAdjudicationState.Confirmed)
            return result;
        return result with { ClassificationCode = "window_hang_confirmed" };
    }


    /// <summary>
    /// Evaluates whether exact running Codex work has retained conversation
    /// progress. A trusted wait is exculpatory; unknown or unavailable work
    /// is reported as unavailable.
    /// </summary>
    public static ScientificProblemRuleResult EvaluateConversationProgress(
        ConversationProgressObservation observation,
        CodexWindowsRuleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(observation);
        options ??= CodexWindowsRuleOptions.Default;
        options.Validate();
        // The four verification gates run in a fixed order, and the first failure sets the code.
        // For example, if the runtime and app server are both unverified, the result is
        // "conversation_runtime_unverified".
        if (!observation.IdentityVerified)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_identity_unverified");
        }
        if (!observation.RuntimeVerified)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_runtime_unverified");
        }
        if (!observation.AppServerVerified)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_app_server_unverified");
        }
        if (!observation.ProgressCorrelationVerified)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_progress_correlation_unverified");
        }
        // The progress enum is validated here, before the official state is examined, so an
        // out-of-range value is rejected even for a legitimate wait.
        if (!Enum.IsDefined(observation.ProgressState))
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_progress_invalid");
        }
        // A null official state, an Unsupported disposition or an Unavailable evidence tier all leave
        // no basis to decide whether work is expected, so these are reported as unavailable before
        // progress is looked at.
        if (observation.OfficialState is null
            || observation.OfficialState.Disposition == CodexOfficialDisposition.Unsupported
            || observation.OfficialState.Evidence.Tier == ProblemEvidenceTier.Unavailable)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_official_state_unknown");
        }

        var official = observation.OfficialState;
        // A legitimate wait is decided before progress is examined, so even Unavailable progress
        // yields a wait result. Three reason codes map to specific codes; any other reason falls
        // back to "conversation_legitimate_wait".
        if (official.Disposition == CodexOfficialDisposition.LegitimateWait)
        {
            var waitCode = official.ReasonCode switch
            {
                "thread_waiting_on_approval" => "conversation_waiting_on_approval",
                "thread_waiting_on_user_input" => "conversation_waiting_on_user_input",
                "thread_waiting_on_approval_and_user_input" => "conversation_waiting_on_approval_and_user_input",
                _ => "conversation_legitimate_wait",
            };
            // The official evidence is copied with a new ID and the Exclusion role. Its source,
            // tier and timestamps are kept as supplied.
            return Evaluate(
                ConversationProblemId,
                new[]
                {
                    official.Evidence with
                    {
                        EvidenceId = "ev.codex.official_context",
                        Role = ProblemEvidenceRole.Exclusion,
                    },
                },
                observation.EvaluatedAt,
                observation.FirstNoProgressObservedAt,
                true,
                false,
                options.MaximumEvidenceAge,
                options.ConversationNoProgressPersistence,
                waitCode);
        }

        // Any disposition other than LegitimateWait, ActiveWork or Unsupported (Unsupported was
        // rejected above) is treated as not-active and excluded from the problem.
        if (official.Disposition != CodexOfficialDisposition.ActiveWork)
        {
            return Evaluate(
                ConversationProblemId,
                new[]
                {
                    official.Evidence with
                    {
                        EvidenceId = "ev.codex.official_context",
                        Role = ProblemEvidenceRole.Exclusion,
                    },
                },
                observation.EvaluatedAt,
                observation.FirstNoProgressObservedAt,
                true,
                false,
                options.MaximumEvidenceAge,
                options.ConversationNoProgressPersistence,
                "conversation_not_active");
        }

        // Progress matters only for active work, so an Unavailable progress state first takes
        // effect here.
        if (observation.ProgressState == ConversationProgressState.Unavailable)
        {
            return ConversationUnavailable(
                observation,
                options,
                "conversation_progress_unavailable");
        }

        // While work is active, the official state is kept as Context beside the progress evidence
        // rather than as an exclusion.
        var presentContext = official.Evidence with
        {
            EvidenceId = "ev.codex.official_context",
            Role = ProblemEvidenceRole.Context,
        };
        // Observed progress is exact evidence against a stall and carries the Contradiction role,
        // with the official context as the second item.
        if (observation.ProgressState == ConversationProgressState.Advanced)
        {
            return Evaluate(
                ConversationProblemId,
                new[]
                {
                    Evidence(
                        "ev.codex.conversation.progress",
                        observation.SourceId,
                        ProblemEvidenceTier.ExactSystemImpact,
                        ProblemEvidenceRole.Contradiction,
                        observation.ObservedAt),
                    presentContext,
                },
                observation.EvaluatedAt,
                observation.FirstNoProgressObservedAt,
                true,
                false,
                options.MaximumEvidenceAge,
                options.ConversationNoProgressPersistence,
                "conversation_progress_advanced");
        }

        // No observed advance is a statistical deviation, never a conviction by
        // itself; persistence is still required by the adjudication policy.
        return Evaluate(
            ConversationProblemId,
            new[]
            {
                Evidence(
                    "ev.codex.conversation.progress",
                    observation.SourceId,
                    ProblemEvidenceTier.StatisticalDeviation,
                    ProblemEvidenceRole.Condition,
                    observation.ObservedAt),
                presentContext,
            },
            observation.EvaluatedAt,
            observation.FirstNoProgressObservedAt,
            true,
            false,
            options.MaximumEvidenceAge,
            options.ConversationNoProgressPersistence,
            "conversation_progress_unchanged");
    }

    /// <summary>
    /// Every conversation rejection uses the progress evidence ID and the observation's SourceId,
    /// including rejections caused by the official state.
    /// </summary>
    private static ScientificProblemRuleResult ConversationUnavailable(
        ConversationProgressObservation observation,
        CodexWindowsRuleOptions options,
        string classificationCode) =>
        Unavailable(
            ConversationProblemId,
            "ev.codex.conversation.progress",
            observation.SourceId,
            observation.ObservedAt,
            observation.EvaluatedAt,
            options.MaximumEvidenceAge,
            classificationCode);

    /// <summary>
    /// The shared rejection path. It adds a single Unavailable-tier condition, with no
    /// first-observed time, baselineReady false and a zero persistence window, passed straight to
    /// the contract without options validation.
    /// </summary>
    private static ScientificProblemRuleResult Unavailable(
        string problemId,
        string evidenceId,
        string sourceId,
        DateTimeOffset? observedAt,
        DateTimeOffset evaluatedAt,
        TimeSpan maximumEvidenceAge,
        string classificationCode) =>
        Evaluate(
            problemId,
            new[]
            {
                Evidence(
                    evidenceId,
                    sourceId,
                    ProblemEvidenceTier.Unavailable,
                    ProblemEvidenceRole.Condition,
                    observedAt),
            },
            evaluatedAt,
            null,
            false,
            false,
            maximumEvidenceAge,
            TimeSpan.Zero,
            classificationCode);

    /// <summary>
    /// The single route to the adjudication policy for every public and private path in this class.
    /// </summary>
    private static ScientificProblemRuleResult Evaluate(
        string problemId,
        IReadOnlyList<ProblemEvidenceReference> evidence,
        DateTimeOffset evaluatedAt,
        DateTimeOffset? firstConditionObservedAt,
        bool baselineReady,
        bool baselineRequired,
        TimeSpan maximumEvidenceAge,
        TimeSpan persistenceWindow,
        string classificationCode)
    {
        // The contract lists evidence IDs in the same order as the supplied evidence and records
        // the baseline requirement for the policy to enforce.
        var contract = new ProblemEvidenceContract(
            problemId,
            RuleVersion,
            evidence.Select(item => item.EvidenceId).ToArray(),
            maximumEvidenceAge,
            persistenceWindow,
            baselineRequired);
        // The request pairs the contract with the evidence itself and the timing inputs the policy
        // uses for freshness and persistence.
        var request = new ProblemAdjudicationRequest(
            contract,
            evidence,
            evaluatedAt,
            firstConditionObservedAt,
            baselineReady);
        // The result bundles the policy verdict with the evidence list and the caller's
        // classification code, which the policy never sees.
        return new ScientificProblemRuleResult(
            ProblemAdjudicationPolicy.Evaluate(request),
            evidence,
            classificationCode);
    }

    /// <summary>
    /// Every reference built here gets the same constant final argument. Official-state references
    /// copied via with-expressions keep whatever value they arrived with.
    /// </summary>
    private static ProblemEvidenceReference Evidence(
        string evidenceId,
        string sourceId,
        ProblemEvidenceTier tier,
        ProblemEvidenceRole role,
        DateTimeOffset? observedAt) =>
        new(evidenceId, sourceId, tier, role, observedAt, "metadata_only");
}

/// <summary>Explicit freshness, persistence, and baseline profile for Windows rules.</summary>
/// <param name="MaximumEvidenceAge">Maximum accepted evidence age.</param>
/// <param name="ResourcePersistence">Statistical/exact resource persistence window.</param>
/// <param name="WindowHangPersistence">Bounded response-time persistence window.</param>
/// <param name="ConversationNoProgressPersistence">Persisted exact-no-progress window.</param>
public sealed record CodexWindowsRuleOptions(
    TimeSpan MaximumEvidenceAge,
    TimeSpan ResourcePersistence,
    TimeSpan WindowHangPersistence,
    TimeSpan ConversationNoProgressPersistence)
{
    /// <summary>Production defaults.</summary>
    public static CodexWindowsRuleOptions Default { get; } = new(
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(5));

    /// <summary>Validates that freshness and persistence windows are intentionally positive.</summary>
    public void Validate()
    {
        // Each window must be strictly positive; TimeSpan.Zero fails. The defaults (1 minute, 2
        // minutes, 10 seconds, 5 minutes) all pass.
        if (MaximumEvidenceAge <= TimeSpan.Zero
            || ResourcePersistence <= TimeSpan.Zero
            || WindowHangPersistence <= TimeSpan.Zero
            || ConversationNoProgressPersistence <= TimeSpan.Zero)
        {
            // The message does not say which window failed, so a caller must inspect all four
            // values.
            throw new ArgumentException("Codex Windows rule options are invalid.");
        }
    }
}

/// <summary>Evidence permitted for Codex resource and host pressure rules.</summary>
/// <param name="StatisticalSourceId">Source used for a statistical deviation.</param>
/// <param name="ExactSystemPressureSourceId">Source used for verified system pressure.</param>
/// <param name="ExactUserImpactSourceId">Source used for verified user impact.</param>
/// <param name="EvaluatedAt">Evaluation time.</param>
/// <param name="ObservedAt">Time of the presented observation.</param>
/// <param name="FirstConditionObservedAt">Time the condition was first observed.</param>
/// <param name="IdentityVerified">Whether local Codex/Node service identity was verified.</param>
/// <param name="BaselineReady">Whether resource profile is ready.</param>
/// <param name="StatisticalDeviation">Resource deviation state.</param>
/// <param name="ExactSystemPressure">System pressure state.</param>
/// <param name="ExactUserImpact">User impact state.</param>
public sealed record ResourcePressureObservation(
    string StatisticalSourceId,
    string ExactSystemPressureSourceId,
    string ExactUserImpactSourceId,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? ObservedAt,
    DateTimeOffset? FirstConditionObservedAt,
    bool IdentityVerified,
    bool BaselineReady,
    RuleEvidenceState StatisticalDeviation,
    RuleEvidenceState ExactSystemPressure,
    RuleEvidenceState ExactUserImpact);
