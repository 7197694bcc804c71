/*
 * Turns the optimize state, the overall status, the findings, the trend alerts and the BoM handoff
 * flags into short texts and colors for the health widget and console. Every text method reads
 * ResolvedLanguage: the value "zh" gives Chinese, and any other value gives English.
 * ResolveWidgetIssueText and ResolveWidgetIssueDetailText walk nearly the same priority ladder: a
 * visible optimize status, then a BoM reply, a BoM acceptance, a dry-run status, a ready low-token
 * pack, a trend alert, then findings, then a fallback. The optimize title and detail methods read
 * the same _builtInOptimizeState and _builtInOptimizeDetail fields, and when the status is not OK
 * they fall back to that widget ladder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaBrush = Avalonia.Media.Brush;
using AvaloniaSolidBrush = Avalonia.Media.SolidColorBrush;
using AvaloniaGradientBrush = Avalonia.Media.LinearGradientBrush;
using System.Linq;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The Completed arm has three outcomes. It reports an executed treatment when the detail text
    /// names a low-token pack, reports completion when the status is OK, and otherwise reports that
    /// methods are ready. For example, Completed with a WARN status and a detail that does not
    /// mention a pack gives "Methods ready; status still" followed by the label.
    /// </summary>
    private string ResolveBuiltInOptimizeResultTitleText()
    {
        var zh = ResolvedLanguage == "zh";
        // The label is computed once and placed into each arm that repeats the current status, so
        // the headline states it alongside the optimize outcome.
        var currentStatus = Ui.StatusLabel(OverallStatus);
        return _builtInOptimizeState switch
        {
            BuiltInOptimizeState.Running => zh ? "正在优化" : "Optimizing",
            BuiltInOptimizeState.Completed => BuiltInOptimizeDidCreateReversibleTreatment()
                ? zh ? $"已执行可逆处理，状态仍为{currentStatus}" : $"Reversible treatment executed; status still {currentStatus}"
                : string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase)
                    ? zh ? "处理完成" : "Handling complete"
                    : zh ? $"方案已准备，状态仍为{currentStatus}" : $"Methods ready; status still {currentStatus}",
            BuiltInOptimizeState.NeedsConfirmation => zh ? $"需要确认，状态仍为{currentStatus}" : $"Review needed; status still {currentStatus}",
            BuiltInOptimizeState.NoAction => string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase)
                ? zh ? "无需本地处理" : "No local handling needed"
                : zh ? $"方案已准备，状态仍为{currentStatus}" : $"Methods ready; status still {currentStatus}",
            BuiltInOptimizeState.Blocked => zh ? "需要登录后继续" : "Sign in to continue",
            BuiltInOptimizeState.StopActiveChatsConfirmation => zh ? "需要确认停止 active 对话" : "Confirm stopping active chats",
            BuiltInOptimizeState.CodexBusy => zh ? "先停止 Codex 对话" : "Stop Codex chats first",
            BuiltInOptimizeState.TreatmentAwaitingResult => zh ? "请求已接收，等待回信" : "Request accepted; awaiting result",
            BuiltInOptimizeState.TreatmentUnknown => zh ? $"复检未知，状态仍为{currentStatus}" : $"Verification unknown; status still {currentStatus}",
            BuiltInOptimizeState.TreatmentStillPresent => zh ? $"问题仍存在，状态仍为{currentStatus}" : $"Issue still present; status still {currentStatus}",
            BuiltInOptimizeState.TreatmentExhausted => zh ? $"安全轮次已用尽，状态仍为{currentStatus}" : $"Safe rounds exhausted; status still {currentStatus}",
            BuiltInOptimizeState.TreatmentResolved => zh ? "新扫描已验证解决" : "Fresh scan verified resolution",
            BuiltInOptimizeState.Failed => zh ? "优化失败" : "Optimize failed",
            _ => zh ? "本地优化" : "Local optimize",
        };
    }

    /// <summary>
    /// Each listed state returns early with its own sentence. Only the remaining states, such as
    /// Completed, NoAction, NeedsConfirmation and Blocked, reach the checks on status and treatment
    /// at the end.
    /// </summary>
    private string ResolveBuiltInOptimizeResultDetailText()
    {
        var zh = ResolvedLanguage == "zh";
        // A null, empty or whitespace-only detail is replaced by a generic "local checks
        // completed" phrase, so every sentence below has an action to quote.
        var action = string.IsNullOrWhiteSpace(_builtInOptimizeDetail)
            ? zh ? "已完成本地检查" : "Local checks completed"
            : _builtInOptimizeDetail;
        if (_builtInOptimizeState == BuiltInOptimizeState.Failed)
        {
            return zh
                ? $"失败原因：{action}。请打开后台查看诊断。"
                : $"Failure: {action}. Open the backend diagnostics.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.TreatmentAwaitingResult)
        {
            // This state deliberately claims no repair, because no verifiable result has arrived
            // yet.
            return zh
                ? $"{action}。尚未收到可验证回信，不宣称已修复。"
                : $"{action}. No verifiable result has arrived, so LCwd does not claim a repair.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.TreatmentUnknown)
        {
            return zh ? $"{action}。证据不足，Unknown 保持 Unknown。" : $"{action}. Evidence is insufficient and Unknown remains Unknown.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.TreatmentStillPresent)
        {
            return zh ? $"{action}。本轮只执行一次，未自动重试。" : $"{action}. This round ran once and did not retry automatically.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.TreatmentExhausted)
        {
            return zh
                ? $"{action}。未跨越 Owner 确认边界，也未把问题标记为已修复。"
                : $"{action}. LCwd did not cross the Owner-confirmation boundary or mark the issue repaired.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.TreatmentResolved)
        {
            return zh ? $"{action}。结论来自 LCwd 新扫描，不是 Codex 自报。" : $"{action}. The conclusion comes from a fresh LCwd scan, not Codex self-report.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.CodexBusy)
        {
            // Here the action is joined by a single space rather than a period, unlike the other
            // arms.
            return zh ? $"{action} 停止后再点一键处理。" : $"{action} Then press Handle again.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.StopActiveChatsConfirmation)
        {
            return zh ? $"{action} 请确认是否允许 LCwd 先停止这些 active 对话。" : $"{action} Confirm whether LCwd may stop these active chats first.";
        }
        if (_builtInOptimizeState == BuiltInOptimizeState.Running)
        {
            return zh ? $"正在优化：{action}。" : $"Optimizing: {action}.";
        }
        // Reached only by states not handled above, such as Completed, NoAction,
        // NeedsConfirmation, Blocked or no state, when the status is OK.
        if (string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? $"已执行：{action}。当前没有需要降级的风险。" : $"Done: {action}. No active risk needs lowering.";
        }

        // The Failed, Running, CodexBusy and StopActiveChatsConfirmation states have already
        // returned above. HasVisibleBuiltInOptimizeStatus is therefore false at this point, and
        // the issue texts come from the BoM, trend or finding steps of the widget ladder.
        var issue = ResolveWidgetIssueText();
        var issueDetail = ResolveWidgetIssueDetailText();
        // The choice between "methods prepared" and "treatment executed" rests only on phrase
        // matching in the detail text.
        if (!BuiltInOptimizeDidCreateReversibleTreatment())
        {
            return zh
                ? $"已准备处理方法：{action}。当前问题：{issue}，{issueDetail}。问题尚未修复，请打开后台执行可逆小手术或确认 dry-run。"
                : $"Methods prepared: {action}. Current issue: {issue}, {issueDetail}. The issue is not fixed yet; open the backend to run a reversible treatment or confirm a dry run.";
        }

        return zh
            ? $"已执行可逆处理：{action}。当前问题：{issue}，{issueDetail}。状态需下一轮复测确认；可在后台处理中心撤销。"
            : $"Reversible treatment executed: {action}. Current issue: {issue}, {issueDetail}. The next scan must verify recovery; rollback is available in the backend treatment center.";
    }

    /// <summary>
    /// Detects a reversible treatment by searching the detail text, ignoring case, for the Chinese
    /// or English phrase saying a low-token pack was generated or is ready. Any other wording,
    /// including a successful treatment described differently, counts as no treatment.
    /// </summary>
    private bool BuiltInOptimizeDidCreateReversibleTreatment()
    {
        return _builtInOptimizeDetail.Contains("低 Token 包已生成", StringComparison.OrdinalIgnoreCase)
            || _builtInOptimizeDetail.Contains("low-token pack generated", StringComparison.OrdinalIgnoreCase)
            || _builtInOptimizeDetail.Contains("低 Token 包已就绪", StringComparison.OrdinalIgnoreCase)
            || _builtInOptimizeDetail.Contains("low-token pack ready", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these four states take over the widget's issue and detail texts. Every other optimize
    /// state lets the BoM, trend and finding steps decide.
    /// </summary>
    private bool HasVisibleBuiltInOptimizeStatus()
    {
        return _builtInOptimizeState == BuiltInOptimizeState.Running
            || _builtInOptimizeState == BuiltInOptimizeState.StopActiveChatsConfirmation
            || _builtInOptimizeState == BuiltInOptimizeState.CodexBusy
            || _builtInOptimizeState == BuiltInOptimizeState.Failed;
    }

    /// <summary>
    /// The pack-ready message becomes primary only when nothing else needs attention. The status
    /// must be OK, both FindingCount and the Findings list must be zero or empty, and both the
    /// widget issue text and the trend alert title must be blank.
    /// </summary>
    private bool ShouldShowLowTokenHandoffReadyAsPrimary()
    {
        return LowTokenHandoffReady
            && string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase)
            && FindingCount == 0
            && Findings.Count == 0
            && string.IsNullOrWhiteSpace(_widgetIssueText)
            && string.IsNullOrWhiteSpace(TrendDelta.AlertTitleText);
    }

    /// <summary>
    /// Checks sources in a fixed order. First it takes a recommended action that already uses the
    /// context-pack tool, then looks for a bloat or pressure finding, then a trend alert title. It
    /// returns null when none of these match.
    /// </summary>
    private ActionRowViewModel? ResolveBuiltInLowTokenOptimizeAction()
    {
        if (RecommendedAction is not null
            && string.Equals(RecommendedAction.ToolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase))
        {
            return RecommendedAction;
        }

        if (Findings.Any(finding =>
                string.Equals(finding.FindingId, "F_SESSION_BLOAT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(finding.FindingId, "F_PROJECT_PRESSURE_RISING", StringComparison.OrdinalIgnoreCase)))
        {
            return LowTokenProjectPackAction;
        }

        // These are English substring matches that ignore case. A trend alert titled in another
        // language does not trigger the pack action.
        if (TrendDelta.AlertTitleText.Contains("Token pace", StringComparison.OrdinalIgnoreCase)
            || TrendDelta.AlertTitleText.Contains("Project pressure", StringComparison.OrdinalIgnoreCase)
            || TrendDelta.AlertTitleText.Contains("Repair suggestion", StringComparison.OrdinalIgnoreCase))
        {
            return LowTokenProjectPackAction;
        }

        return null;
    }

    /// <summary>
    /// Index-related findings are checked first, so when both an index finding and an orphan
    /// app-server finding are present, the index repair action wins. Whatever FindAction returns is
    /// passed on as is.
    /// </summary>
    private ActionRowViewModel? ResolveBuiltInReviewAction()
    {
        if (Findings.Any(finding =>
                string.Equals(finding.FindingId, "F_SESSION_PROVIDER_INDEX_DRIFT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(finding.FindingId, "F_SESSION_VISIBILITY_INDEX_GAP", StringComparison.OrdinalIgnoreCase)))
        {
            return FindAction("A_REPAIR_SQLITE_THREAD_PROVIDER_INDEX");
        }

        if (Findings.Any(finding =>
                string.Equals(finding.FindingId, "F_ORPHAN_APP_SERVER", StringComparison.OrdinalIgnoreCase)))
        {
            return FindAction("A_KILL_ORPHAN_APP_SERVER");
        }

        return null;
    }

    /// <summary>
    /// A recommended action exists only while a trend alert title is shown. It is then the first
    /// action with the context-pack tool id, or null if the Actions list has none.
    /// </summary>
    private ActionRowViewModel? ResolveRecommendedAction()
    {
        if (string.IsNullOrWhiteSpace(TrendDelta.AlertTitleText))
        {
            return null;
        }

        return Actions.FirstOrDefault(action =>
            string.Equals(action.ToolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or differently cased collector id is
    /// shown under the "System" scope.
    /// </summary>
    private static string ResolveCollectorScope(string collectorId)
    {
        return collectorId switch
        {
            "codex.home" => "User Home",
            "platform.environment" => "Platform",
            "wsl.host_bridge" => "WSL Host Bridge",
            "codex.configuration" => "Configuration",
            "codex.session_ledger" => "Session Ledger",
            "codex.session_events" => "Session Events",
            "codex.session_resume" => "Session Resume",
            "codex.processes" => "System Processes",
            "codex.appdata.storage" => "AppData Storage",
            "codex.operational_diagnostics" => "Operational Diagnostics",
            "project.pressure" => "Project Pressure",
            _ => "System"
        };
    }

    /// <summary>
    /// Only Ok is renamed, to "Healthy". Every other member shows its enum name.
    /// </summary>
    private static string ResolveCollectorStatus(CollectorStatus status)
    {
        return status switch
        {
            CollectorStatus.Ok => "Healthy",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// An enum value with no named member falls through to ToString, which shows its number.
    /// </summary>
    private static string ResolveSeverity(FindingSeverity severity)
    {
        return severity switch
        {
            FindingSeverity.Critical => "Critical",
            FindingSeverity.Warning => "Warning",
            FindingSeverity.Info => "Info",
            _ => severity.ToString()
        };
    }

    /// <summary>
    /// Returns Chinese labels only. Matching is case-sensitive, so "ok" is returned unchanged, and
    /// a null or blank status becomes the "unknown" label.
    /// </summary>
    private static string ResolveStatusLabel(string status)
    {
        return status switch
        {
            "OK" => "正常",
            "WARN" => "警告",
            "CRITICAL" => "严重",
            _ => string.IsNullOrWhiteSpace(status) ? "未知" : status
        };
    }

    /// <summary>
    /// Only the exact uppercase values OK, WARN and CRITICAL get their own color. Everything else
    /// gets the fallback color.
    /// </summary>
    private static AvaloniaColor ResolveStatusColor(string status)
    {
        return status switch
        {
            "OK" => AvaloniaColor.Parse("#2EAD5B"),
            "WARN" => AvaloniaColor.Parse("#D97706"),
            "CRITICAL" => AvaloniaColor.Parse("#D92D20"),
            _ => AvaloniaColor.Parse("#667085")
        };
    }

    /// <summary>
    /// Running and the two stop-chat states override the dot color. Failed and every other state
    /// keep the color for the overall status.
    /// </summary>
    private AvaloniaColor ResolveWidgetStatusColor()
    {
        return _builtInOptimizeState switch
        {
            BuiltInOptimizeState.Running => AvaloniaColor.Parse("#0B6B7A"),
            BuiltInOptimizeState.StopActiveChatsConfirmation => AvaloniaColor.Parse("#D97706"),
            BuiltInOptimizeState.CodexBusy => AvaloniaColor.Parse("#D97706"),
            _ => ResolveStatusColor(OverallStatus)
        };
    }

    /// <summary>
    /// Running is handled before the switch and uses the same shell color as an OK status. The two
    /// stop-chat states share the WARN shell color.
    /// </summary>
    private AvaloniaColor ResolveWidgetShellColor()
    {
        if (_builtInOptimizeState == BuiltInOptimizeState.Running)
        {
            return AvaloniaColor.Parse("#1D6F45");
        }

        return _builtInOptimizeState switch
        {
            BuiltInOptimizeState.StopActiveChatsConfirmation or BuiltInOptimizeState.CodexBusy => AvaloniaColor.Parse("#7A5A12"),
            _ => OverallStatus switch
            {
                "OK" => AvaloniaColor.Parse("#1D6F45"),
                "WARN" => AvaloniaColor.Parse("#7A5A12"),
                "CRITICAL" => AvaloniaColor.Parse("#7A1F1F"),
                _ => AvaloniaColor.Parse("#343A40")
            }
        };
    }

    /// <summary>
    /// The border depends only on OverallStatus, so it keeps showing the underlying status even
    /// while an optimize run overrides the shell color.
    /// </summary>
    private AvaloniaColor ResolveWidgetShellBorderColor()
    {
        return OverallStatus switch
        {
            "OK" => AvaloniaColor.Parse("#46B979"),
            "WARN" => AvaloniaColor.Parse("#D0A43A"),
            "CRITICAL" => AvaloniaColor.Parse("#E06262"),
            _ => AvaloniaColor.Parse("#59616A")
        };
    }

    /// <summary>
    /// The comparison with "OK" here is exact and case-sensitive, unlike the comparisons that
    /// ignore case elsewhere, so a lowercase "ok" shows "!".
    /// </summary>
    private string ResolveWidgetStatusGlyph()
    {
        return _builtInOptimizeState == BuiltInOptimizeState.Running
            ? "…"
            : OverallStatus == "OK"
                ? "✓"
                : "!";
    }

    /// <summary>
    /// "Idle" and the empty string both map to the "not executed" label. Matching is
    /// case-sensitive, and any other status is returned unchanged.
    /// </summary>
    private static string ResolveBomStatusText(string status)
    {
        return status switch
        {
            "Idle" => "未执行",
            "" => "未执行",
            _ => status
        };
    }

    /// <summary>
    /// Short badge text that mirrors the title logic. In the Completed state, both a treatment and
    /// an OK status collapse to "Handled". NoAction always shows "Methods ready" whatever the
    /// status, TreatmentUnknown reads the same in both languages, and unlisted states give an empty
    /// string.
    /// </summary>
    private string ResolveBuiltInOptimizeStatusText(BuiltInOptimizeState state)
    {
        var zh = ResolvedLanguage == "zh";
        return state switch
        {
            BuiltInOptimizeState.Running => zh ? "正在优化" : "Optimizing",
            BuiltInOptimizeState.Completed => BuiltInOptimizeDidCreateReversibleTreatment()
                ? zh ? "已处理" : "Handled"
                : string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase)
                    ? zh ? "已处理" : "Handled"
                    : zh ? "方案已备" : "Methods ready",
            BuiltInOptimizeState.NeedsConfirmation => zh ? "需要确认" : "Needs review",
            BuiltInOptimizeState.NoAction => zh ? "方案已备" : "Methods ready",
            BuiltInOptimizeState.Blocked => zh ? "需要登录" : "Sign in required",
            BuiltInOptimizeState.StopActiveChatsConfirmation => zh ? "需确认停对话" : "Confirm stop",
            BuiltInOptimizeState.CodexBusy => zh ? "先停 Codex" : "Stop Codex",
            BuiltInOptimizeState.TreatmentAwaitingResult => zh ? "等待回信" : "Awaiting result",
            BuiltInOptimizeState.TreatmentUnknown => "Unknown",
            BuiltInOptimizeState.TreatmentStillPresent => zh ? "问题仍在" : "Still present",
            BuiltInOptimizeState.TreatmentExhausted => zh ? "安全轮次用尽" : "Rounds exhausted",
            BuiltInOptimizeState.TreatmentResolved => zh ? "已验证解决" : "Resolved",
            BuiltInOptimizeState.Failed => zh ? "优化失败" : "Optimize failed",
            _ => string.Empty
        };
    }

    /// <summary>
    /// A dry-run status counts as visible when it is not blank and is not "Idle" in any letter
    /// case.
    /// </summary>
    private bool HasVisibleBomDryRunStatus()
    {
        return !string.IsNullOrWhiteSpace(BomDryRunSendStatus)
            && !string.Equals(BomDryRunSendStatus, "Idle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a free-form dry-run status to a short label: two exact matches come first, then
    /// substring checks in a fixed order. Order decides overlaps. For example, "package build
    /// failed" hits "package" before "failed" and gives "Open actions", while "Preparing BoM
    /// package" is caught by the exact match first.
    /// </summary>
    private string ResolveVisibleBomDryRunDetail(string status)
    {
        var zh = ResolvedLanguage == "zh";
        if (string.Equals(status, "Preparing BoM package", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "正在准备" : "Preparing";
        }

        if (string.Equals(status, "Sending to BoM", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "正在发送" : "Sending to BoM";
        }

        if (status.Contains("membership", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "BoM 暂不可用" : "BoM unavailable";
        }

        if (status.Contains("disabled", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "打开 BoM 设置" : "Open BoM settings";
        }

        if (status.Contains("not configured", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "打开 BoM 设置" : "Open BoM settings";
        }

        if (status.Contains("package", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "查看内置动作" : "Open actions";
        }

        if (status.Contains("failed", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "后台排查" : "Open diagnostics";
        }

        if (status.Contains("sent", StringComparison.OrdinalIgnoreCase)
            || status.Contains("accepted", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? "已发送" : "Sent";
        }

        // If no rule matches, statuses of up to 18 characters pass through whole. A 25-character
        // status becomes its first 18 characters plus "...", 21 characters in all.
        return status.Length <= 18 ? status : status[..18] + "...";
    }

    /// <summary>
    /// When BoM Light is disabled, the label says so whatever BoM status is stored. An empty status
    /// is treated as "not checked", and unlisted statuses pass through untranslated.
    /// </summary>
    private string ResolveBomConnectionText()
    {
        var zh = ResolvedLanguage == "zh";
        if (!BomLightEnabled)
        {
            return zh ? "未启用" : "Disabled";
        }

        return BomStatus switch
        {
            "Connected" => zh ? "已连接" : "Connected",
            "Unavailable" => zh ? "不可用" : "Unavailable",
            "Not configured" => zh ? "未配置" : "Not configured",
            "Disabled" => zh ? "未启用" : "Disabled",
            "Not checked" => zh ? "未检查" : "Not checked",
            "" => zh ? "未检查" : "Not checked",
            _ => BomStatus
        };
    }

    /// <summary>
    /// "Not configured" and "Disabled" share the disabled-light color. "Not checked", the empty
    /// string and any unlisted status all fall to the last color.
    /// </summary>
    private AvaloniaColor ResolveBomConnectionColor()
    {
        if (!BomLightEnabled)
        {
            return AvaloniaColor.Parse("#667085");
        }

        return BomStatus switch
        {
            "Connected" => AvaloniaColor.Parse("#17A46A"),
            "Unavailable" => AvaloniaColor.Parse("#D92D20"),
            "Not configured" => AvaloniaColor.Parse("#667085"),
            "Disabled" => AvaloniaColor.Parse("#667085"),
            _ => AvaloniaColor.Parse("#B54708")
        };
    }

    /// <summary>
    /// The first matching step wins, and each step hides all the steps below it. The reply,
    /// acceptance and pack-ready texts are fixed English strings, and the finding-count and final
    /// fallbacks are fixed Chinese strings, whatever ResolvedLanguage says.
    /// </summary>
    private string ResolveWidgetIssueText()
    {
        if (HasVisibleBuiltInOptimizeStatus())
        {
            return BuiltInOptimizeStatusText;
        }

        if (BomReplyReceived)
        {
            return "Repair reply received";
        }

        if (BomHandoffAccepted)
        {
            return "Box request accepted";
        }

        if (HasVisibleBomDryRunStatus())
        {
            return ResolvedLanguage == "zh" ? "BoM 优化" : "BoM optimize";
        }

        if (ShouldShowLowTokenHandoffReadyAsPrimary())
        {
            return "Pack ready";
        }

        if (!string.IsNullOrWhiteSpace(TrendDelta.AlertTitleText))
        {
            return TrendDelta.AlertTitleText;
        }

        if (!string.IsNullOrWhiteSpace(_widgetIssueText))
        {
            // The first finding's id is passed along so that English mode can use the finding
            // table. When there are no findings, an empty id sends it to the phrase table.
            return ResolveLocalizedIssueText(_widgetIssueText, Findings.Count > 0 ? Findings[0].FindingId : "");
        }

        if (Findings.Count > 0)
        {
            return ResolveConciseFinding(Findings[0].FindingId, Findings[0].Title);
        }

        // FindingCount can be positive while the Findings list is empty. In that case only a
        // generic status-based phrase or a count is available.
        if (FindingCount > 0)
        {
            return OverallStatus switch
            {
                "CRITICAL" => "存在严重问题",
                "WARN" => "需要关注",
                _ => $"{FindingCount} 个问题"
            };
        }

        return "运行正常";
    }

    /// <summary>
    /// Mirrors ResolveWidgetIssueText but has no widget-issue-text step. When only that text is
    /// set, the detail falls to the findings step or to "latest snapshot".
    /// </summary>
    private string ResolveWidgetIssueDetailText()
    {
        if (HasVisibleBuiltInOptimizeStatus())
        {
            return BuiltInOptimizeDetailText;
        }

        if (BomReplyReceived)
        {
            return "read-only";
        }

        if (BomHandoffAccepted)
        {
            // Without a target id, only "BoM Light" is shown. Otherwise the text is the target
            // followed by "/ round" and the round id.
            return string.IsNullOrWhiteSpace(BomHandoffTargetId)
                ? "BoM Light"
                : $"{BomHandoffTargetId} / round {BomHandoffRoundId}";
        }

        if (HasVisibleBomDryRunStatus())
        {
            return ResolveVisibleBomDryRunDetail(BomDryRunSendStatus);
        }

        if (ShouldShowLowTokenHandoffReadyAsPrimary())
        {
            return ResolvedLanguage == "zh" ? "低 Token 包已就绪" : "Low-token pack ready";
        }

        if (!string.IsNullOrWhiteSpace(TrendDelta.AlertDetailText))
        {
            return TrendDelta.AlertDetailText;
        }

        if (Findings.Count > 0)
        {
            return ResolveWidgetFindingTooltip();
        }

        if (FindingCount > 0)
        {
            return WidgetFindingsText;
        }

        return "latest snapshot";
    }

    /// <summary>
    /// Builds a multi-line tooltip: a status header, up to six numbered finding lines, a line for
    /// any overflow, and a closing hint, joined with Environment.NewLine.
    /// </summary>
    private string ResolveWidgetFindingTooltip()
    {
        var zh = ResolvedLanguage == "zh";
        var lines = new List<string>
        {
            zh ? $"当前状态：{WidgetStatusLabel}，{WidgetFindingsText}" : $"Status: {WidgetStatusLabel}, {WidgetFindingsText}"
        };

        foreach (var (finding, index) in Findings.Take(6).Select((finding, index) => (finding, index)))
        {
            var title = ResolveConciseFinding(finding.FindingId, finding.Title);
            // When the overall status is CRITICAL, the fixed critical wording replaces the
            // per-finding detail.
            var detail = string.Equals(OverallStatus, "CRITICAL", StringComparison.OrdinalIgnoreCase)
                ? ResolveCriticalFindingDetail(finding.FindingId)
                : ResolveFindingDetail(finding.FindingId);
            var line = $"{index + 1}. {title}";
            // The raw title is added in parentheses only when it is not blank and differs from the
            // concise title. In English mode it is also left out if it contains CJK characters.
            if (!string.IsNullOrWhiteSpace(finding.Title) && !string.Equals(finding.Title, title, StringComparison.OrdinalIgnoreCase) && (zh || !ContainsCjk(finding.Title)))
            {
                line += zh ? $"（{finding.Title}）" : $" ({finding.Title})";
            }
            // The detail is skipped when it is blank or merely repeats the summary text or the
            // title. In that case the collector id, if there is one, is shown as the source
            // instead.
            if (!string.IsNullOrWhiteSpace(detail) && !string.Equals(detail, WidgetFindingsText, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(detail, title, StringComparison.OrdinalIgnoreCase))
            {
                line += zh ? $"：{detail}" : $": {detail}";
            }
            else if (!string.IsNullOrWhiteSpace(finding.CollectorId))
            {
                line += zh ? $"（来源：{finding.CollectorId}）" : $" (source: {finding.CollectorId})";
            }

            lines.Add(line);
        }

        // For example, nine findings give six numbered lines followed by a line saying three more
        // remain.
        if (Findings.Count > 6)
        {
            lines.Add(zh ? $"还有 {Findings.Count - 6} 个问题，打开后台查看。" : $"{Findings.Count - 6} more issue(s); open Console.");
        }

        lines.Add(zh
            ? "建议：点优化处理可自动处理的部分，或打开后台查看详情。"
            : "Next: use Optimize for safe treatments, or open Console for details.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Chinese mode returns the text as is, or a default when it is blank. English mode with a
    /// finding id defers to ResolveConciseFinding. Without an id, known Chinese phrases are
    /// translated, and any other text is kept trimmed unless it contains CJK characters, in which
    /// case it becomes "Needs attention".
    /// </summary>
    private string ResolveLocalizedIssueText(string issueText, string findingId)
    {
        if (ResolvedLanguage == "zh")
        {
            return string.IsNullOrWhiteSpace(issueText) ? "需要关注" : issueText;
        }

        if (!string.IsNullOrWhiteSpace(findingId))
        {
            return ResolveConciseFinding(findingId, issueText);
        }

        var normalized = issueText.Trim();
        return normalized switch
        {
            "正在采集" => "Collecting",
            "采集失败" => "Collection failed",
            "运行正常" => "Running normally",
            "存在严重问题" => "Critical issue",
            "需要关注" => "Needs attention",
            "会话文件过大" => "Large session file",
            "会话恢复异常" => "Session resume issue",
            "对话索引缺口" => "Conversation index gap",
            "安全策略暂停" => "Safety policy pause",
            "孤儿服务进程" => "Orphan app-server",
            "缓存占用偏高" => "Cache pressure high",
            _ => ContainsCjk(normalized) ? "Needs attention" : normalized
        };
    }

    /// <summary>
    /// Known finding ids get fixed names in both languages. For other ids, the title is used if
    /// present, except that in English mode a title containing CJK is replaced by "Needs
    /// attention".
    /// </summary>
    private string ResolveConciseFinding(string findingId, string title)
    {
        var zh = ResolvedLanguage == "zh";
        return findingId switch
        {
            "F_SESSION_BLOAT" => zh ? "会话文件过大" : "Large session file",
            "F_SESSION_PROVIDER_INDEX_DRIFT" => zh ? "会话恢复异常" : "Session resume issue",
            "F_SESSION_VISIBILITY_INDEX_GAP" => zh ? "对话索引缺口" : "Conversation index gap",
            "F_CYBERSECURITY_POLICY_PAUSE" => zh ? "安全策略暂停" : "Safety policy pause",
            "F_ORPHAN_APP_SERVER" => zh ? "孤儿服务进程" : "Orphan app-server",
            "F_CACHE_PRESSURE" => zh ? "缓存占用偏高" : "Cache pressure high",
            _ when !string.IsNullOrWhiteSpace(title) => zh || !ContainsCjk(title)
                ? title
                : "Needs attention",
            _ => zh ? "需要关注" : "Needs attention"
        };
    }

    /// <summary>
    /// Runes are enumerated so that a surrogate pair counts as one code point. Only U+3400 through
    /// U+9FFF counts as CJK, so kana, Hangul, fullwidth punctuation and ideographs above U+FFFF do
    /// not.
    /// </summary>
    private static bool ContainsCjk(string value)
    {
        foreach (var rune in value.EnumerateRunes())
        {
            var codePoint = rune.Value;
            if (codePoint is >= 0x3400 and <= 0x9FFF)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unknown finding ids get a generic "work may be blocked" line, so the result is never empty.
    /// </summary>
    private string ResolveCriticalFindingDetail(string findingId)
    {
        var zh = ResolvedLanguage == "zh";
        return findingId switch
        {
            "F_SESSION_PROVIDER_INDEX_DRIFT" => zh ? "影响续写，建议一键优化" : "Resume impacted; optimize next",
            "F_SESSION_BLOAT" => zh ? "可能卡住，建议一键优化" : "May stall; optimize next",
            "F_PROJECT_PRESSURE_RISING" => zh ? "大项目压力高，建议低 Token 施工" : "Large-project pressure; use low-token flow",
            "F_CYBERSECURITY_POLICY_PAUSE" => zh ? "安全暂停，建议改写为授权防御范围" : "Safety pause; clarify authorized scope",
            _ => zh ? "影响继续施工，建议一键优化" : "Work may be blocked; optimize next"
        };
    }
}
