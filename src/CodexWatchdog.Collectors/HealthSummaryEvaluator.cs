/*
 * Turns an evidence snapshot into a health summary with a 0–100 score, a status, a headline and
 * reason codes. Evaluate first rates how well the evidence sources agree. It then subtracts fixed
 * or capped penalties for findings, log keyword lines, unparsable session lines, tool failures,
 * MCP servers without a command and token volume, recording a prioritized reason for each. The
 * highest-priority reason supplies the headline; when none was recorded, the headline and detail
 * come from the problem state instead. The status is not taken from the score: it comes from
 * ResolveProblemState, which uses the adjudications only when every one passes
 * AdjudicationsAreValid and the evidence is not in conflict.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class HealthSummaryEvaluator
{
    /// <summary>
    /// Thresholds on the summed token total across the session ledger: reaching TokenWarnTotal
    /// costs 20 points, otherwise reaching TokenNoticeTotal costs 8, and only one of the two
    /// applies.
    /// </summary>
    private const long TokenWarnTotal = 10_000_000;
    private const long TokenNoticeTotal = 1_000_000;
    private const long TokenSurge1Hour = 1_000_000; // last hour new tokens

    /// <summary>
    /// An adjudication may be at most five minutes older than the snapshot and at most five seconds
    /// newer; otherwise the whole adjudication list is rejected.
    /// </summary>
    private static readonly TimeSpan MaximumAdjudicationAge = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FutureClockTolerance = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The score starts at 100 and only goes down. impactApplied records whether any heuristic
    /// signal other than the evidence-state reasons fired, which later lets ResolveProblemState
    /// report Observed when no adjudication says more.
    /// </summary>
    public static HealthSummary Evaluate(EvidenceSnapshot snapshot, string baseOverallStatus)
    {
        var score = 100;
        var reasons = new List<HealthSummaryReason>();
        var evidenceState = ResolveEvidenceState(snapshot);
        var impactApplied = false;

        // Only a conflict costs points. Partial and Unknown add reasons at priority 5, so any real
        // signal outranks them for the headline. Verified adds nothing, and none of these branches
        // sets impactApplied.
        if (evidenceState == CrossSourceVerificationState.Conflict)
        {
            score -= 15;
            reasons.Add(new HealthSummaryReason(
                Code: "EVIDENCE_CONFLICT",
                Dimension: "data_confidence",
                Headline: "遥测来源存在冲突",
                Detail: "交叉验证发现相同 token 事件的来源数据不一致，未将冲突值解释为健康。",
                Priority: 95));
        }
        else if (evidenceState == CrossSourceVerificationState.Partial)
        {
            reasons.Add(new HealthSummaryReason(
                Code: "EVIDENCE_PARTIAL",
                Dimension: "data_confidence",
                Headline: "证据尚未完全交叉验证",
                Detail: "当前证据只完成部分交叉验证，不能宣称完整健康。",
                Priority: 5));
        }
        else if (evidenceState == CrossSourceVerificationState.Unknown)
        {
            reasons.Add(new HealthSummaryReason(
                Code: "EVIDENCE_UNKNOWN",
                Dimension: "data_confidence",
                Headline: "证据不足",
                Detail: "缺少受支持的 ChatGPT Desktop 主机或可验证遥测，状态保持 Unknown。",
                Priority: 5));
        }

        // Each finding is penalised separately, so two critical findings alone take 120 points and
        // the score is later clamped to 0. Critical findings also outrank every other reason at
        // priority 100.
        foreach (var finding in snapshot.Findings)
        {
            impactApplied = true;
            var penalty = finding.Severity == FindingSeverity.Critical ? 60 : 15;

            score -= penalty;
            reasons.Add(new HealthSummaryReason(
                Code: finding.FindingId,
                Dimension: finding.Dimension,
                Headline: ResolveFindingHeadline(finding),
                Detail: finding.Impact,
                Priority: finding.Severity == FindingSeverity.Critical ? 100 : 70));
        }

        // Error-like lines take precedence: when there are any, warning lines are not scored at
        // all.
        var diagnosticLineCounts = ResolveDiagnosticLineCounts(snapshot.OperationalDiagnostics);
        var recentErrorLikeLines = diagnosticLineCounts.ErrorLikeLineCount;
        var recentWarningLikeLines = diagnosticLineCounts.WarningLikeLineCount;

        if (recentErrorLikeLines > 0)
        {
            impactApplied = true;
            // One error line costs 15+5 = 20, and five or more reach the cap of 40.
            score -= Math.Min(40, 15 + (recentErrorLikeLines * 5));
            reasons.Add(new HealthSummaryReason(
                Code: "LOG_ERRORS",
                Dimension: "operational_diagnostics",
                Headline: "日志里有异常关键词",
                Detail: $"最近日志出现 {recentErrorLikeLines} 行异常关键词。",
                Priority: 85));
        }
        else if (recentWarningLikeLines > 0)
        {
            impactApplied = true;
            // Two warning lines cost 6, and five or more hit the cap of 15.
            score -= Math.Min(15, recentWarningLikeLines * 3);
            reasons.Add(new HealthSummaryReason(
                Code: "LOG_WARNINGS",
                Dimension: "operational_diagnostics",
                Headline: "日志里有警告关键词",
                Detail: $"最近日志出现 {recentWarningLikeLines} 行警告关键词。",
                Priority: 55));
        }

        var sessionEvents = snapshot.SessionEvents;
        // When SessionEvents is null, both session checks are skipped. Three bad lines cost 8+6 =
        // 14, and eleven or more reach 30.
        if (sessionEvents is not null && sessionEvents.InvalidJsonLineCount > 0)
        {
            impactApplied = true;
            score -= Math.Min(30, 8 + (sessionEvents.InvalidJsonLineCount * 2));
            reasons.Add(new HealthSummaryReason(
                Code: "SESSION_JSON_ERRORS",
                Dimension: "session_events",
                Headline: "会话记录解析异常",
                Detail: $"发现 {sessionEvents.InvalidJsonLineCount} 行无法解析的会话记录。",
                Priority: 75));
        }

        // All three conditions must hold: some tool events, at least two failures, and a failure
        // ratio of 0.3 or more. Two failures cost 12+8 = 20; six give 36, capped at 35. The detail
        // shows the ratio as a rounded percentage, so 0.333 becomes 33%.
        if (sessionEvents is { ToolQuality: { ToolEventCount: > 0 } toolQuality }
            && sessionEvents.ToolQuality.FailedToolEventCount >= 2
            && sessionEvents.ToolQuality.FailureRatio >= 0.3)
        {
            impactApplied = true;
            score -= Math.Min(35, 12 + (sessionEvents.ToolQuality.FailedToolEventCount * 4));
            reasons.Add(new HealthSummaryReason(
                Code: "TOOL_FAILURES",
                Dimension: "tool_quality",
                Headline: "工具调用失败偏高",
                Detail: $"工具事件失败率约 {Math.Round(sessionEvents.ToolQuality.FailureRatio * 100):0}%。",
                Priority: 83));
        }

        if (snapshot.CodexConfiguration is not null)
        {
            // Counts the configured MCP servers that have no command. One costs 15, and four or
            // more hit the cap of 30.
            var missingCommandServers = snapshot.CodexConfiguration.McpServers
                .Count(server => !server.HasCommand);

            if (missingCommandServers > 0)
            {
                impactApplied = true;
                score -= Math.Min(30, 10 + (missingCommandServers * 5));
                reasons.Add(new HealthSummaryReason(
                    Code: "MCP_COMMAND_MISSING",
                    Dimension: "configuration",
                    Headline: "MCP 配置不完整",
                    Detail: $"{missingCommandServers} 个 MCP server 缺少 command。",
                    Priority: 78));
            }
        }

        var tokenTrend = snapshot.TokenTrend;
        // The one-hour surge is checked independently of the total below, so a snapshot can lose
        // both 18 and 20 points for tokens.
        if (tokenTrend.LastHourUsage.TotalTokens >= TokenSurge1Hour)
        {
            impactApplied = true;
            score -= 18;
            reasons.Add(new HealthSummaryReason(
                Code: "TOKEN_SURGE_1H",
                Dimension: "token_trend",
                Headline: "Token 增长过快",
                Detail: $"最近 1 小时新增 token 超过 {TokenSurge1Hour:N0}。",
                Priority: 82));
        }

        // The total is the sum of TotalTokens over every ledger session; an empty ledger gives 0
        // and no token reason.
        var totalTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.TotalTokens);
        if (totalTokens >= TokenWarnTotal)
        {
            impactApplied = true;
            score -= 20;
            reasons.Add(new HealthSummaryReason(
                Code: "TOKEN_PRESSURE",
                Dimension: "token_usage",
                Headline: "Token 累积偏高",
                Detail: $"Codex 记录总 token 已超过 {TokenWarnTotal:N0}。",
                Priority: 65));
        }
        else if (totalTokens >= TokenNoticeTotal)
        {
            impactApplied = true;
            score -= 8;
            reasons.Add(new HealthSummaryReason(
                Code: "TOKEN_NOTICE",
                Dimension: "token_usage",
                Headline: "Token 使用量上升",
                Detail: $"Codex 记录总 token 已超过 {TokenNoticeTotal:N0}。",
                Priority: 45));
        }

        // Clamping happens after all penalties, so the reasons list still records every signal
        // even when the score bottoms out at 0.
        score = Math.Clamp(score, 0, 100);

        // The headline comes from the reason with the highest priority. Ties are broken by code,
        // compared ignoring case, so the choice does not depend on the order in which reasons were
        // added.
        var reasonPrimary = reasons
            .OrderByDescending(reason => reason.Priority)
            .ThenBy(reason => reason.Code, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // Status comes from the adjudication state, not the score, so a low score can still report
        // UNKNOWN and a high score CONFIRMED.
        var problemState = ResolveProblemState(
            snapshot.ProblemAdjudications,
            snapshot.CreatedAt,
            evidenceState,
            impactApplied);
        var overallStatus = ToStatus(problemState);

        // No reasons means verified evidence and no heuristic signal, so the headline and detail
        // describe the problem state and no reason codes are reported.
        if (reasonPrimary is null)
        {
            return new HealthSummary(
                Status: overallStatus,
                Score: score,
                Headline: ResolveStateHeadline(problemState),
                Detail: ResolveStateDetail(problemState),
                PrimaryDimension: "none",
                ReasonCodes: Array.Empty<string>())
            {
                ProblemState = problemState,
                EvidenceVerificationState = evidenceState,
            };
        }

        // Reason codes keep the order in which they were added. Repeated codes, such as two
        // findings with the same id, appear once, compared ignoring case.
        return new HealthSummary(
            Status: overallStatus,
            Score: score,
            Headline: reasonPrimary.Headline,
            Detail: reasonPrimary.Detail,
            PrimaryDimension: reasonPrimary.Dimension,
            ReasonCodes: reasons
                .Select(reason => reason.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray())
        {
            ProblemState = problemState,
            EvidenceVerificationState = evidenceState,
        };
    }

    /// <summary>
    /// Prefers the recent-window counts when the evidence records a window start and falls back to
    /// the overall counts otherwise; missing evidence counts as no lines.
    /// </summary>
    private static (int ErrorLikeLineCount, int WarningLikeLineCount) ResolveDiagnosticLineCounts(
        CodexOperationalDiagnosticsEvidence? evidence)
    {
        if (evidence is null)
        {
            return (0, 0);
        }

        return evidence.RecentWindowStartedAt is not null
            ? (evidence.RecentErrorLikeLineCount, evidence.RecentWarningLikeLineCount)
            : (evidence.ErrorLikeLineCount, evidence.WarningLikeLineCount);
    }

    /// <summary>
    /// Priority orders reasons when picking the headline; Code feeds the summary's reason codes.
    /// </summary>
    private sealed record HealthSummaryReason(string Code, string Dimension, string Headline, string Detail, int Priority);

    /// <summary>
    /// Resolution order: an invalid adjudication list or conflicting evidence yields Unknown.
    /// Otherwise the first adjudicated state in the precedence list wins. Failing that, any
    /// heuristic penalty gives Observed. Next comes Unknown, if an adjudication says so or the
    /// evidence is only partial or unknown. Resolved needs a Resolved adjudication and verified
    /// evidence, and everything else is NotDetected.
    /// </summary>
    private static ProblemAdjudicationState ResolveProblemState(
        IReadOnlyList<ProblemAdjudicationResult> adjudications,
        DateTimeOffset evaluatedAt,
        CrossSourceVerificationState evidenceState,
        bool hasHeuristicObservation)
    {
        if (!AdjudicationsAreValid(adjudications, evaluatedAt))
        {
            return ProblemAdjudicationState.Unknown;
        }

        if (evidenceState == CrossSourceVerificationState.Conflict)
        {
            return ProblemAdjudicationState.Unknown;
        }

        // For example, an empty but valid list with no heuristic signal and Verified host evidence
        // falls through every check to NotDetected; the same input with Partial evidence gives
        // Unknown.
        var states = adjudications.Select(item => item.State).ToHashSet();
        foreach (var precedence in new[]
        {
            ProblemAdjudicationState.Confirmed,
            ProblemAdjudicationState.Unresolved,
            ProblemAdjudicationState.Diagnosing,
            ProblemAdjudicationState.Verifying,
            ProblemAdjudicationState.Suspected,
            ProblemAdjudicationState.Pending,
            ProblemAdjudicationState.Observed,
        })
        {
            if (states.Contains(precedence))
            {
                return precedence;
            }
        }

        if (hasHeuristicObservation)
        {
            return ProblemAdjudicationState.Observed;
        }

        if (states.Contains(ProblemAdjudicationState.Unknown)
            || evidenceState is CrossSourceVerificationState.Unknown
                or CrossSourceVerificationState.Partial)
        {
            return ProblemAdjudicationState.Unknown;
        }

        return states.Contains(ProblemAdjudicationState.Resolved)
            ? ProblemAdjudicationState.Resolved
            : ProblemAdjudicationState.NotDetected;
    }

    /// <summary>
    /// Any single bad entry rejects the whole list, which ResolveProblemState turns into Unknown. A
    /// default snapshot time also rejects it, while an empty list passes.
    /// </summary>
    private static bool AdjudicationsAreValid(
        IReadOnlyList<ProblemAdjudicationResult>? adjudications,
        DateTimeOffset evaluatedAt)
    {
        if (adjudications is null || evaluatedAt == default || adjudications.Any(item => item is null))
        {
            return false;
        }

        foreach (var adjudication in adjudications)
        {
            // Evidence ids must be present, non-empty, valid and unique under exact comparison.
            // Freshness example: an adjudication 4 seconds after the snapshot passes, one 6
            // seconds after fails, and one 5 minutes and 1 second before fails.
            if (!Enum.IsDefined(adjudication.State)
                || !IsValidIdentifier(adjudication.ProblemId)
                || !IsValidIdentifier(adjudication.RuleVersion)
                || !IsValidIdentifier(adjudication.ReasonCode)
                || adjudication.EvidenceIds is null
                || adjudication.EvidenceIds.Count == 0
                || adjudication.EvidenceIds.Any(id => !IsValidIdentifier(id))
                || adjudication.EvidenceIds.Distinct(StringComparer.Ordinal).Count() != adjudication.EvidenceIds.Count
                || adjudication.EvaluatedAt == default
                || adjudication.EvaluatedAt - evaluatedAt > FutureClockTolerance
                || evaluatedAt - adjudication.EvaluatedAt > MaximumAdjudicationAge)
            {
                return false;
            }
        }

        // Entries that share a problem id, compared exactly, must agree on rule version, state,
        // reason code and evidence ids. The ids are sorted first, so their order does not matter.
        // Exact repeats collapse under Distinct, so only disagreement fails.
        return !adjudications
            .GroupBy(item => item.ProblemId, StringComparer.Ordinal)
            .Any(group => group
                .Select(item => $"{item.RuleVersion}|{item.State}|{item.ReasonCode}|{string.Join(',', item.EvidenceIds.Order(StringComparer.Ordinal))}")
                .Distinct(StringComparer.Ordinal)
                .Count() > 1);
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, underscores, hyphens and dots; null, whitespace-only
    /// or longer values fail.
    /// </summary>
    private static bool IsValidIdentifier(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 128
            && value.All(character => character is
                (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.');
    }

    /// <summary>
    /// Unknown and any unmapped value become UNKNOWN.
    /// </summary>
    private static string ToStatus(ProblemAdjudicationState state) => state switch
    {
        ProblemAdjudicationState.NotDetected => "NOT_DETECTED",
        ProblemAdjudicationState.Observed => "OBSERVED",
        ProblemAdjudicationState.Pending => "PENDING",
        ProblemAdjudicationState.Suspected => "SUSPECTED",
        ProblemAdjudicationState.Confirmed => "CONFIRMED",
        ProblemAdjudicationState.Diagnosing => "DIAGNOSING",
        ProblemAdjudicationState.Verifying => "VERIFYING",
        ProblemAdjudicationState.Resolved => "RESOLVED",
        ProblemAdjudicationState.Unresolved => "UNRESOLVED",
        _ => "UNKNOWN",
    };

    /// <summary>
    /// Used only when no reason was recorded; the fallback arm covers Unknown.
    /// </summary>
    private static string ResolveStateHeadline(ProblemAdjudicationState state) => state switch
    {
        ProblemAdjudicationState.NotDetected => "未发现已确认问题",
        ProblemAdjudicationState.Observed => "已记录观察信号",
        ProblemAdjudicationState.Pending => "正在确认持续性",
        ProblemAdjudicationState.Suspected => "发现疑似问题",
        ProblemAdjudicationState.Confirmed => "已确认问题",
        ProblemAdjudicationState.Diagnosing => "正在诊断",
        ProblemAdjudicationState.Verifying => "正在复检",
        ProblemAdjudicationState.Resolved => "已验证解决",
        ProblemAdjudicationState.Unresolved => "问题仍未解决",
        _ => "证据不足",
    };

    private static string ResolveStateDetail(ProblemAdjudicationState state) => state switch
    {
        ProblemAdjudicationState.NotDetected => "已评估的规则未建立问题；未评估范围保持 Unknown。",
        ProblemAdjudicationState.Observed => "已记录客观变化，但证据尚不足以认定问题。",
        ProblemAdjudicationState.Pending => "条件仍在预声明的观察窗口内。",
        ProblemAdjudicationState.Suspected => "现有证据支持进一步诊断，但尚未达到确认标准。",
        ProblemAdjudicationState.Confirmed => "版本化证据规则已确认操作失败或用户影响。",
        ProblemAdjudicationState.Diagnosing => "诊断请求正在处理中。",
        ProblemAdjudicationState.Verifying => "正在使用新鲜证据复检结果。",
        ProblemAdjudicationState.Resolved => "恢复标准已由新鲜证据满足。",
        ProblemAdjudicationState.Unresolved => "复检显示问题仍然存在。",
        _ => "缺少足够的新鲜、相关且一致的证据。",
    };

    /// <summary>
    /// A conflict from the host, the token trend or any data-confidence signal makes the whole
    /// evidence state Conflict, and a null DataConfidence counts as no conflict. Otherwise only the
    /// host's state is mapped, and anything other than Verified or Partial becomes Unknown.
    /// </summary>
    private static CrossSourceVerificationState ResolveEvidenceState(EvidenceSnapshot snapshot)
    {
        if (snapshot.ChatGptDesktopHost.VerificationState == HostEvidenceVerificationState.Conflict
            || snapshot.TokenTrend.VerificationState == CrossSourceVerificationState.Conflict
            || snapshot.DataConfidence?.Signals.Any(signal => signal.VerificationState == CrossSourceVerificationState.Conflict) == true)
        {
            return CrossSourceVerificationState.Conflict;
        }

        return snapshot.ChatGptDesktopHost.VerificationState switch
        {
            HostEvidenceVerificationState.Verified => CrossSourceVerificationState.Verified,
            HostEvidenceVerificationState.Partial => CrossSourceVerificationState.Partial,
            _ => CrossSourceVerificationState.Unknown,
        };
    }

    /// <summary>
    /// Known finding ids, matched with exact case, get fixed headlines. Other findings use their
    /// title unless it is blank, in which case they get a generic headline.
    /// </summary>
    private static string ResolveFindingHeadline(Finding finding)
    {
        return finding.FindingId switch
        {
            "F_SESSION_BLOAT" => "会话文件过大",
            "F_SESSION_PROVIDER_INDEX_DRIFT" => "会话恢复索引漂移",
            "F_ORPHAN_APP_SERVER" => "孤儿服务进程",
            "F_CACHE_PRESSURE" => "缓存占用偏高",
            _ when !string.IsNullOrWhiteSpace(finding.Title) => finding.Title,
            _ => "需要关注"
        };
    }
}
