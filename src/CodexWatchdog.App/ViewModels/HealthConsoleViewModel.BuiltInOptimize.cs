/*
 * Runs the health console's one-click built-in optimize flow, along with the relay, rollback and
 * settings steps it depends on. RunBuiltInOptimizeAsync first takes a quiet precheck of Codex and
 * asks for consent before stopping active chats. It then installs the optimize skills and tries
 * outcomes in a fixed order: bounded treatment, an existing or newly generated low-token pack, a
 * review action, remaining findings, a skill change, and finally no action. Every outcome goes
 * through SetBuiltInOptimizeState, and the returned BuiltInOptimizeResult tells the caller which
 * panel to open, if any. Treatment results fill the same handoff and reply fields that
 * ReceiveBomReplyAsync fills, and the stored loop id is what RollbackLastTreatmentLoopAsync later
 * undoes.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Entry point for the optimize button. When active chats exist and the owner has not agreed,
    /// it returns ConfirmStopActiveChats without changing anything; the caller is expected to ask
    /// and then call again with ownerConfirmedStopActiveChats set to true. Cancellation propagates
    /// to the caller. Any other exception becomes the Failed state, with the exception message as
    /// detail, and returns OpenActions.
    /// </summary>
    public async Task<BuiltInOptimizeResult> RunBuiltInOptimizeAsync(
        CancellationToken cancellationToken = default,
        bool ownerConfirmedStopActiveChats = false)
    {
        try
        {
            SetBuiltInOptimizeState(BuiltInOptimizeState.Running, ResolvedLanguage == "zh" ? "正在检查 Codex 是否已停止" : "Checking whether Codex is stopped");
            // Yields once so control goes back to the caller before the precheck runs, which lets
            // the Running state set above be shown first.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();

            var quietPrecheck = await _codexQuietPrecheck.CheckAsync(cancellationToken);
            // Kept in a field so TreatmentCenterSummaryText, notified next, reflects the latest
            // precheck rather than an older one.
            _lastCodexQuietPrecheck = quietPrecheck;
            OnPropertyChanged(nameof(TreatmentCenterSummaryText));

            var stoppedActiveChats = false;
            var activeChatDetail = string.Empty;
            // Active chats are handled before the quiet gate below, so without consent nothing is
            // stopped, installed or sent.
            if (quietPrecheck.ActiveConversationCount > 0)
            {
                if (!ownerConfirmedStopActiveChats)
                {
                    SetBuiltInOptimizeState(
                        BuiltInOptimizeState.StopActiveChatsConfirmation,
                        BuildStopActiveChatsConfirmationDetail(quietPrecheck));
                    return BuiltInOptimizeResult.ConfirmStopActiveChats;
                }

                var activeChatStopResult = await _codexActiveConversationStopper.StopAsync(quietPrecheck, cancellationToken);
                // A failed stop ends the run with CodexBusy, and nothing after this point runs.
                if (!activeChatStopResult.Stopped)
                {
                    SetBuiltInOptimizeState(
                        BuiltInOptimizeState.CodexBusy,
                        BuildStopActiveChatsFailedDetail(activeChatStopResult));
                    return BuiltInOptimizeResult.OpenActions;
                }

                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.Running,
                    ResolvedLanguage == "zh" ? "已停止 active Codex 对话，继续本地处理" : "Stopped active Codex chats; continuing local handling");
                // The precheck was taken before the chats were stopped, so its CanRunTreatment
                // still describes the busy state; this flag lets the gate below pass after a
                // successful stop.
                stoppedActiveChats = true;
                activeChatDetail = ResolvedLanguage == "zh"
                    ? $"已停止 {quietPrecheck.ActiveConversationCount:N0} 个 active Codex 对话"
                    : $"Stopped active Codex chats ({quietPrecheck.ActiveConversationCount:N0})";
            }

            // Reached with CanRunTreatment false only when there were no active chats to stop. In
            // that case the owner must stop Codex some other way, and the detail says so along
            // with the process counts.
            if (!quietPrecheck.CanRunTreatment && !stoppedActiveChats)
            {
                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.CodexBusy,
                    BuildCodexQuietGateDetail(quietPrecheck));
                return BuiltInOptimizeResult.OpenActions;
            }

            // Runs on every path past the gate, so even a run with no findings can end Completed
            // when skills changed. It yields null when no config path is set.
            var skillInstallResult = InstallFreeOptimizeSkills(cancellationToken);
            // With chats stopped, the English detail reads, for example, "Stopped active Codex
            // chats (2)；Free Optimize skills 8/8 ready". The joiner is the full-width semicolon in
            // both languages.
            var skillDetail = CombineBuiltInOptimizeDetails(activeChatDetail, FormatOptimizeSkillInstallDetail(skillInstallResult));

            // Bounded treatment needs findings, BomLight, repair chat and an orchestrator. This
            // check is what makes the null-forgiving use of the orchestrator inside
            // RunBoundedTreatmentAsync hold.
            if (FindingCount > 0
                && _bomLightEnabled
                && _bomRepairChatEnabled
                && _boundedTreatmentLoopOrchestrator is not null)
            {
                return await RunBoundedTreatmentAsync(skillDetail, cancellationToken);
            }

            // A pack that is already ready counts as completed, and no action is executed again.
            if (LowTokenHandoffReady)
            {
                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.Completed,
                    CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("低 Token 包已就绪", "low-token pack ready")));
                return BuiltInOptimizeResult.None;
            }

            var lowTokenAction = ResolveBuiltInLowTokenOptimizeAction();
            if (lowTokenAction is not null)
            {
                // An action that cannot execute is reported as needing a free-account sign-in, so
                // the caller opens the account panel.
                if (!lowTokenAction.PrimaryCommand.CanExecute(null))
                {
                    SetBuiltInOptimizeState(
                        BuiltInOptimizeState.Blocked,
                        CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("登录免费账户即可使用", "sign in with a free account")));
                    return BuiltInOptimizeResult.OpenAccount;
                }

                lowTokenAction.PrimaryCommand.Execute(null);
                // A non-blank OutputPath right after Execute means the pack was written. If it is
                // blank, the work is left to the backend and reported as needing confirmation.
                if (!string.IsNullOrWhiteSpace(lowTokenAction.OutputPath))
                {
                    LowTokenProjectPackPath = lowTokenAction.OutputPath;
                    SetBuiltInOptimizeState(
                        BuiltInOptimizeState.Completed,
                        CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("低 Token 包已生成", "low-token pack generated")));
                    return BuiltInOptimizeResult.None;
                }

                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.NeedsConfirmation,
                    CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("需在后台执行可逆处理", "run reversible treatment in backend")));
                return BuiltInOptimizeResult.OpenActions;
            }

            var reviewAction = ResolveBuiltInReviewAction();
            if (reviewAction is not null)
            {
                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.NeedsConfirmation,
                    CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("需在后台确认本地修复", "review local repair in backend")));
                return BuiltInOptimizeResult.OpenActions;
            }

            // Findings remain, but no automatic route applied, so the caller is pointed at the
            // backend diagnostics.
            if (FindingCount > 0)
            {
                SetBuiltInOptimizeState(
                    BuiltInOptimizeState.NeedsConfirmation,
                    CombineBuiltInOptimizeDetails(skillDetail, BuildBuiltInOptimizeDetail("查看后台诊断建议", "review backend diagnostics")));
                return BuiltInOptimizeResult.OpenActions;
            }

            // The "== true" comparison also covers a null result, which happens when no config
            // path is set.
            if (skillInstallResult?.Changed == true)
            {
                SetBuiltInOptimizeState(BuiltInOptimizeState.Completed, skillDetail);
                return BuiltInOptimizeResult.None;
            }

            SetBuiltInOptimizeState(
                BuiltInOptimizeState.NoAction,
                CombineBuiltInOptimizeDetails(skillDetail, ResolvedLanguage == "zh" ? "当前无需本地优化" : "No local optimization needed"));
            return BuiltInOptimizeResult.None;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetBuiltInOptimizeState(BuiltInOptimizeState.Failed, exception.Message);
            return BuiltInOptimizeResult.OpenActions;
        }
    }

    /// <summary>
    /// Returns null, and installs nothing, when _configPath is blank. It passes null for CodexHome
    /// and SourcePackPath and supplies only the project root from TryResolveDefaultProjectRoot.
    /// </summary>
    private OptimizeSkillInstallResult? InstallFreeOptimizeSkills(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(_configPath))
        {
            return null;
        }

        return _optimizeSkillInstaller.InstallOrUpdate(new OptimizeSkillInstallRequest(
            CodexHomePath: null,
            SkillsRootPath: null,
            ProjectRootPath: TryResolveDefaultProjectRoot()));
    }

    /// <summary>
    /// Turns the install result into one short line, checked in priority order: not all ready, then
    /// conflicts backed up, then installs or updates, then plain ready. For example, ReadyCount 3
    /// with ExpectedCount 4 gives "Free Optimize skills 3/4 ready". A null result gives an empty
    /// string, which CombineBuiltInOptimizeDetails then drops.
    /// </summary>
    private string FormatOptimizeSkillInstallDetail(OptimizeSkillInstallResult? result)
    {
        if (result is null)
        {
            return string.Empty;
        }

        var zh = ResolvedLanguage == "zh";
        if (!result.AllReady)
        {
            return zh
                ? $"Free Optimize skill {result.ReadyCount}/{result.ExpectedCount} 已就绪"
                : $"Free Optimize skills {result.ReadyCount}/{result.ExpectedCount} ready";
        }

        if (result.ConflictBackedUpCount > 0)
        {
            return zh
                ? $"Free Optimize skill 8/8 已就绪，{result.ConflictBackedUpCount} 个同名 skill 已备份"
                : $"Free Optimize skills 8/8 ready; {result.ConflictBackedUpCount} conflicts backed up";
        }

        if (result.InstalledCount > 0 || result.UpdatedCount > 0)
        {
            return zh
                ? $"Free Optimize skill 8/8 已就绪，新增 {result.InstalledCount}，更新 {result.UpdatedCount}"
                : $"Free Optimize skills 8/8 ready; installed {result.InstalledCount}, updated {result.UpdatedCount}";
        }

        return zh ? "Free Optimize skill 8/8 已就绪" : "Free Optimize skills 8/8 ready";
    }

    /// <summary>
    /// Sends the evidence-ready situations through the orchestrator, for at most three rounds. It
    /// first requires a repair package on disk, an allowed dry-run policy and at least one
    /// evidence-ready situation. It stores the loop id for rollback, copies the last round into the
    /// handoff and reply fields, and maps the loop state to an optimize state and result.
    /// </summary>
    private async Task<BuiltInOptimizeResult> RunBoundedTreatmentAsync(
        string skillDetail,
        CancellationToken cancellationToken)
    {
        SetBuiltInOptimizeState(
            BuiltInOptimizeState.Running,
            CombineBuiltInOptimizeDetails(
                skillDetail,
                BuildBuiltInOptimizeDetail("正在准备 LCwd 处理包", "preparing LCwd treatment package")));
        // On failure, EnsureBomRepairPackageReady has already written the reason into
        // BomDryRunSendStatus, and that text becomes the shown detail.
        if (!EnsureBomRepairPackageReady())
        {
            SetBuiltInOptimizeState(
                BuiltInOptimizeState.Failed,
                CombineBuiltInOptimizeDetails(
                    skillDetail,
                    BomDryRunSendStatus));
            return BuiltInOptimizeResult.OpenActions;
        }

        // With no config path, the policy is judged against default config, and nothing is saved.
        var config = string.IsNullOrWhiteSpace(_configPath)
            ? WatchdogConfig.CreateDefault()
            : ConfigStore.LoadOrCreate(_configPath);
        var policy = BomRepairPolicy.EvaluateDryRun(config);
        if (!policy.Allowed)
        {
            SetBuiltInOptimizeState(
                BuiltInOptimizeState.Failed,
                CombineBuiltInOptimizeDetails(
                    skillDetail,
                    policy.Reason));
            return BuiltInOptimizeResult.OpenActions;
        }

        var evidenceReadySituations = _treatmentSituations
            .Where(situation => situation.IsEvidenceReady)
            .ToArray();
        // Without evidence-ready situations nothing is sent to Codex, and the state is
        // TreatmentUnknown rather than Failed.
        if (evidenceReadySituations.Length == 0)
        {
            SetBuiltInOptimizeState(
                BuiltInOptimizeState.TreatmentUnknown,
                CombineBuiltInOptimizeDetails(
                    skillDetail,
                    BuildBuiltInOptimizeDetail("没有证据充分的预设情形，未向 Codex 投递", "no evidence-ready preset situation; nothing was sent to Codex")));
            return BuiltInOptimizeResult.OpenActions;
        }

        // Ids from several situations are deduplicated without regard to case, so "A1" and "a1"
        // become one id.
        var findingIds = evidenceReadySituations
            .SelectMany(situation => situation.FindingIds)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var candidateMethodIds = evidenceReadySituations
            .SelectMany(situation => situation.CandidateMethodIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Methods come from the recommended set for all current findings and are then narrowed to
        // those some evidence-ready situation names. A method that is a candidate but not
        // recommended is dropped.
        var candidateMethods = ResolveRecommendedTreatmentMethods()
            .Where(method => candidateMethodIds.Contains(method.MethodId))
            .ToArray();
        var result = await _boundedTreatmentLoopOrchestrator!.RunAsync(
            new TreatmentLoopRequest(
                config.BomLight.BaseUrl,
                BomRepairPackagePath,
                _bomRepairDate,
                findingIds,
                candidateMethods,
                MaxRounds: TreatmentLoopLimits.MaxAutomaticRounds)
            {
                Situations = evidenceReadySituations
            },
            cancellationToken);
        // The loop id is stored before the state is examined, so a loop that ended in any state
        // can still be offered for rollback.
        _lastTreatmentLoopId = result.LoopId;
        OnPropertyChanged(nameof(LastTreatmentLoopId));
        OnPropertyChanged(nameof(CanRollbackLastTreatmentLoop));
        ApplyTreatmentLoopTransportState(result);
        var detail = CombineBuiltInOptimizeDetails(skillDetail, FormatTreatmentLoopDetail(result));

        // Only Resolved and AwaitingRepairResult return None. Every other state opens the actions
        // panel, and any state not listed here falls to Failed.
        switch (result.State)
        {
            case TreatmentLoopState.Resolved:
                SetBuiltInOptimizeState(BuiltInOptimizeState.TreatmentResolved, detail);
                return BuiltInOptimizeResult.None;
            case TreatmentLoopState.AwaitingResult:
                SetBuiltInOptimizeState(BuiltInOptimizeState.TreatmentAwaitingResult, detail);
                return BuiltInOptimizeResult.None;
            case TreatmentLoopState.StillPresent:
                SetBuiltInOptimizeState(BuiltInOptimizeState.TreatmentStillPresent, detail);
                return BuiltInOptimizeResult.OpenActions;
            case TreatmentLoopState.Exhausted:
                SetBuiltInOptimizeState(BuiltInOptimizeState.TreatmentExhausted, detail);
                return BuiltInOptimizeResult.OpenActions;
            case TreatmentLoopState.NeedsOwnerConfirmation:
                SetBuiltInOptimizeState(BuiltInOptimizeState.NeedsConfirmation, detail);
                return BuiltInOptimizeResult.OpenActions;
            case TreatmentLoopState.Unknown:
                SetBuiltInOptimizeState(BuiltInOptimizeState.TreatmentUnknown, detail);
                return BuiltInOptimizeResult.OpenActions;
            default:
                SetBuiltInOptimizeState(BuiltInOptimizeState.Failed, detail);
                return BuiltInOptimizeResult.OpenActions;
        }
    }

    /// <summary>
    /// Selects methods from _repairMethodPack using the ids and collector ids of every current
    /// finding, not only evidence-ready ones; the caller does the narrowing.
    /// </summary>
    private IReadOnlyList<RepairMethodDefinition> ResolveRecommendedTreatmentMethods()
    {
        return RepairMethodPackSelector.Select(
            _repairMethodPack,
            Findings.Select(finding => finding.FindingId),
            Findings.Select(finding => finding.CollectorId));
    }

    /// <summary>
    /// Returns null, without calling the orchestrator, when CanRollbackLastTreatmentLoop is false.
    /// Otherwise it rolls back the stored loop id and publishes the outcome as a status string.
    /// </summary>
    public async Task<TreatmentLoopRollbackResult?> RollbackLastTreatmentLoopAsync(CancellationToken cancellationToken)
    {
        if (!CanRollbackLastTreatmentLoop)
        {
            return null;
        }

        var result = await _boundedTreatmentLoopOrchestrator!.RollbackAsync(_lastTreatmentLoopId, cancellationToken);
        // Any rollback state not listed here is shown as "Failed".
        _treatmentLoopRollbackStatus = result.State switch
        {
            TreatmentLoopRollbackState.RolledBack => "RolledBack",
            TreatmentLoopRollbackState.NeedsOwnerConfirmation => "NeedsOwnerConfirmation",
            TreatmentLoopRollbackState.NoChange => "NoChange",
            _ => "Failed"
        };
        OnPropertyChanged(nameof(TreatmentLoopRollbackStatus));
        return result;
    }

    /// <summary>
    /// Copies the last round into the same fields a manual send and receive would set, so the
    /// widgets show the treatment's handoff and reply. Earlier rounds are ignored, and an empty
    /// round list changes nothing.
    /// </summary>
    private void ApplyTreatmentLoopTransportState(TreatmentLoopResult result)
    {
        var lastRound = result.Rounds.LastOrDefault();
        // The handoff counts as accepted only when the last round really executed its dispatch.
        if (lastRound?.DispatchActionExecuted == true)
        {
            _bomHandoffAccepted = true;
            _bomHandoffTargetId = lastRound.TargetId;
            _bomHandoffRoundId = lastRound.RoundId;
            _bomHandoffStatusCode = lastRound.DispatchStatusCode;
            BomDryRunSendStatus = $"BoM dispatched cwd-treatment / round {lastRound.RoundId}.";
            OnPropertyChanged(nameof(BomHandoffAccepted));
            OnPropertyChanged(nameof(BomHandoffTargetId));
            OnPropertyChanged(nameof(BomHandoffRoundId));
            OnPropertyChanged(nameof(BomHandoffStatusCodeText));
        }

        // A reply counts as received whenever the last round has a non-blank BoxStatus,
        // independently of the dispatch check above.
        if (lastRound is not null && !string.IsNullOrWhiteSpace(lastRound.BoxStatus))
        {
            _bomReplyReceived = true;
            _bomReplyTargetId = lastRound.TargetId;
            _bomReplyStatusCode = lastRound.ReceiveStatusCode;
            BomReceiveBody = $"Status: {lastRound.BoxStatus}; Actions: {lastRound.ActionsTaken.Count}; Remaining: {lastRound.RemainingFindingIds.Count}; Verification: {lastRound.VerificationReason}";
            BomReceiveStatus = $"Received structured result from {lastRound.TargetId}.";
            OnPropertyChanged(nameof(BomReplyReceived));
            OnPropertyChanged(nameof(BomReplyTargetId));
            OnPropertyChanged(nameof(BomReplyStatusCodeText));
        }
    }

    /// <summary>
    /// Turns the loop state into one localized sentence. AwaitingRepairResult has a separate text
    /// when Reason is exactly "stalled_conversation_recovered". The Exhausted text speaks of three
    /// rounds, which matches MaxRounds: 3 in the request. Unlisted states include the raw Reason.
    /// </summary>
    private string FormatTreatmentLoopDetail(TreatmentLoopResult result)
    {
        var zh = ResolvedLanguage == "zh";
        return result.State switch
        {
            TreatmentLoopState.Resolved => zh
                ? $"第 {result.Attempts} 轮新扫描确认问题已消失"
                : $"fresh scan confirmed resolution in round {result.Attempts}",
            TreatmentLoopState.AwaitingResult => zh
                ? string.Equals(result.Reason, "stalled_conversation_recovered", StringComparison.Ordinal)
                    ? "已停止卡住的目标对话并发送继续，等待 LCwd box 结构化回信"
                    : "请求已投递，等待 LCwd box 结构化回信"
                : string.Equals(result.Reason, "stalled_conversation_recovered", StringComparison.Ordinal)
                    ? "stalled target was stopped and continued; awaiting a structured LCwd box result"
                    : "request dispatched; awaiting a structured LCwd box result",
            TreatmentLoopState.StillPresent => zh
                ? "新扫描仍观察到原问题"
                : "fresh scan still observes the original finding",
            TreatmentLoopState.Exhausted => zh
                ? "三轮安全方案后问题仍存在，已停止自动升级"
                : "the finding remains after three safe rounds; automatic escalation stopped",
            TreatmentLoopState.NeedsOwnerConfirmation => zh
                ? "下一步超出 A1/A2 自动边界，要求 Owner 确认"
                : "the next step exceeds the A1/A2 automatic boundary and requires Owner confirmation",
            TreatmentLoopState.Unknown => zh
                ? "结果或复检证据不足，状态保持 Unknown"
                : "result or verification evidence is insufficient; state remains Unknown",
            _ => zh ? $"多轮处理失败：{result.Reason}" : $"bounded treatment failed: {result.Reason}"
        };
    }

    /// <summary>
    /// Joins only non-blank parts with a full-width semicolon. For example, "", "a", " ", "b" gives
    /// "a；b", and all blank parts give an empty string.
    /// </summary>
    private static string CombineBuiltInOptimizeDetails(params string[] details)
    {
        return string.Join("；", details.Where(detail => !string.IsNullOrWhiteSpace(detail)));
    }

    /// <summary>
    /// Shown when the quiet gate blocks and no chats were stopped. Counts use N0, which adds group
    /// separators in the current culture, for example 1234 as "1,234".
    /// </summary>
    private string BuildCodexQuietGateDetail(CodexQuietPrecheckResult result)
    {
        if (ResolvedLanguage != "zh")
        {
            return $"Stop all Codex chats before local treatment. LCwd will not auto-close or force-kill Codex. Detected {result.ProcessCount:N0} Codex-related processes, including {result.AppServerCount:N0} app-server processes.";
        }

        return $"先停止所有 Codex 对话，再执行本地处理。LCwd 不会自动关闭或强杀 Codex。检测到 {result.ProcessCount:N0} 个 Codex 相关进程，其中 {result.AppServerCount:N0} 个 app-server。";
    }

    /// <summary>
    /// Both languages state the count twice: once as detected, and once as the number that
    /// continuing will stop.
    /// </summary>
    private string BuildStopActiveChatsConfirmationDetail(CodexQuietPrecheckResult result)
    {
        if (ResolvedLanguage != "zh")
        {
            return $"{result.ActiveConversationCount:N0} active Codex chats detected. Continuing will stop {result.ActiveConversationCount:N0} active Codex chats first; declining will not continue.";
        }

        return $"检测到 {result.ActiveConversationCount:N0} 个 active Codex 对话。继续处理将先停止 {result.ActiveConversationCount:N0} 个 active Codex 对话；不同意不会继续。";
    }

    /// <summary>
    /// A non-blank detail from the stopper is shown as is, in whatever language it has. The
    /// localized text is only the fallback.
    /// </summary>
    private string BuildStopActiveChatsFailedDetail(CodexActiveConversationStopResult result)
    {
        var zh = ResolvedLanguage == "zh";
        if (!string.IsNullOrWhiteSpace(result.Detail))
        {
            return result.Detail;
        }

        return zh
            ? "active Codex 对话尚未停止，未继续处理。"
            : "Active Codex chats were not stopped; handling did not continue.";
    }

    /// <summary>
    /// Returns true when BomRepairPackagePath names an existing file. Otherwise it runs the
    /// A_EXPORT_REPAIR_PACKAGE action, matched without regard to case, if that action can execute,
    /// and then checks again. The second check passes only if executing the command sets the path
    /// to an existing file before it returns. On failure, it leaves the reason in
    /// BomDryRunSendStatus for the caller.
    /// </summary>
    private bool EnsureBomRepairPackageReady()
    {
        if (!string.IsNullOrWhiteSpace(BomRepairPackagePath) && File.Exists(BomRepairPackagePath))
        {
            return true;
        }

        var exportAction = Actions.FirstOrDefault(action => string.Equals(action.ToolId, "A_EXPORT_REPAIR_PACKAGE", StringComparison.OrdinalIgnoreCase));
        if (exportAction?.PrimaryCommand.CanExecute(null) == true)
        {
            exportAction.PrimaryCommand.Execute(null);
        }

        if (!string.IsNullOrWhiteSpace(BomRepairPackagePath) && File.Exists(BomRepairPackagePath))
        {
            return true;
        }

        BomDryRunSendStatus = string.IsNullOrWhiteSpace(BomRepairPackagePath)
            ? "Repair package path is required."
            : "Repair package does not exist.";
        return false;
    }

    /// <summary>
    /// Manual receive for the current round id. It checks the id format, then the dry-run policy,
    /// then that a sender exists, and writes each refusal into BomReceiveStatus instead of
    /// throwing.
    /// </summary>
    public async Task ReceiveBomReplyAsync(CancellationToken cancellationToken)
    {
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(BomRepairRoundId))
        {
            BomReceiveStatus = string.IsNullOrWhiteSpace(BomRepairRoundId)
                ? "Round id is required."
                : "Round id is invalid.";
            return;
        }

        var config = string.IsNullOrWhiteSpace(_configPath)
            ? WatchdogConfig.CreateDefault()
            : ConfigStore.LoadOrCreate(_configPath);
        var policy = BomRepairPolicy.EvaluateDryRun(config);
        if (!policy.Allowed)
        {
            BomReceiveStatus = policy.Reason;
            return;
        }

        if (_bomRepairSender is null)
        {
            BomReceiveStatus = "BoM receive sender is not configured.";
            return;
        }

        var result = await _bomRepairSender.ReceiveAsync(
            config.BomLight.BaseUrl,
            _bomRepairDate,
            BomRepairRoundId,
            cancellationToken);
        // Success needs both the Received flag and a parsed Result. A received reply with no
        // Result is reported as a failure.
        var success = result.Received && result.Result is not null;
        BomReceiveStatus = success
            ? $"Received reply from {result.TargetId}."
            : $"BoM receive failed ({result.StatusCode}): {result.Reason}.";
        // The body is filled whenever a Result exists, even on failure, and is cleared when there
        // is none.
        BomReceiveBody = result.Result is null ? string.Empty : CwdTreatmentBoxProtocol.FormatSummary(result.Result);
        // Only success updates the reply fields and the widget and recommended-action texts, so a
        // failed receive leaves the previous reply shown.
        if (success)
        {
            _bomReplyReceived = true;
            _bomReplyTargetId = result.TargetId;
            _bomReplyStatusCode = result.StatusCode;
            OnPropertyChanged(nameof(BomReplyReceived));
            OnPropertyChanged(nameof(BomReplyTargetId));
            OnPropertyChanged(nameof(BomReplyStatusCodeText));
            OnPropertyChanged(nameof(WidgetIssueText));
            OnPropertyChanged(nameof(WidgetIssueDetailText));
            OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
            OnPropertyChanged(nameof(RecommendedActionStatusText));
            OnPropertyChanged(nameof(RecommendedActionNextStepText));
            OnPropertyChanged(nameof(RecommendedActionReplyPreviewText));
            OnPropertyChanged(nameof(RecommendedActionExecutionBoundaryText));
        }
    }

    /// <summary>
    /// Sets Enabled and RepairChatEnabled to the same value, so turning repair chat off also turns
    /// off BomLight as a whole. Config is reloaded first so that other sections saved meanwhile are
    /// kept, and nothing happens when there is no config path.
    /// </summary>
    private void PersistBomRepairChatSetting(bool enabled)
    {
        if (string.IsNullOrWhiteSpace(_configPath))
        {
            return;
        }

        var config = ConfigStore.LoadOrCreate(_configPath);
        config = config with
        {
            BomLight = config.BomLight with
            {
                Enabled = enabled,
                RepairChatEnabled = enabled
            }
        };
        ConfigStore.Save(_configPath, config);
    }

    /// <summary>
    /// Replaces the whole VoiceInput section of a freshly loaded config. Blank _configPath makes
    /// this a no-op.
    /// </summary>
    private void PersistVoiceInputSetting(VoiceInputConfig voiceInput)
    {
        if (string.IsNullOrWhiteSpace(_configPath))
        {
            return;
        }

        var config = ConfigStore.LoadOrCreate(_configPath);
        config = config with { VoiceInput = voiceInput };
        ConfigStore.Save(_configPath, config);
    }

    /// <summary>
    /// Copies config values into the draft fields without raising any notifications. Callers pair
    /// this with NotifyVoiceInputSettingsChanged(true) so that bound editors refresh.
    /// </summary>
    private void SetVoiceInputDrafts(VoiceInputConfig voiceInput)
    {
        _voiceInputHotkeyDraft = voiceInput.Hotkey;
        _voiceInputApiBaseUrlDraft = voiceInput.ApiBaseUrl;
        _voiceInputTranscriptionModelDraft = voiceInput.TranscriptionModel;
        _voiceInputPolishApiBaseUrlDraft = voiceInput.PolishApiBaseUrl;
        _voiceInputPolishModelDraft = voiceInput.PolishModel;
    }

    /// <summary>
    /// Passing includeDraft as false leaves edits in progress untouched on screen while the saved
    /// values and widget visuals refresh.
    /// </summary>
    private void NotifyVoiceInputSettingsChanged(bool includeDraft)
    {
        OnPropertyChanged(nameof(VoiceInputEnabled));
        OnPropertyChanged(nameof(VoiceInputConfig));
        OnPropertyChanged(nameof(VoiceInputHotkey));
        OnPropertyChanged(nameof(VoiceInputApiBaseUrl));
        OnPropertyChanged(nameof(VoiceInputTranscriptionModel));
        OnPropertyChanged(nameof(VoiceInputPolishApiBaseUrl));
        OnPropertyChanged(nameof(VoiceInputPolishModel));
        OnPropertyChanged(nameof(VoiceInputPolishEnabled));
        if (includeDraft)
        {
            OnPropertyChanged(nameof(VoiceInputHotkeyDraft));
            OnPropertyChanged(nameof(VoiceInputApiBaseUrlDraft));
            OnPropertyChanged(nameof(VoiceInputTranscriptionModelDraft));
            OnPropertyChanged(nameof(VoiceInputPolishApiBaseUrlDraft));
            OnPropertyChanged(nameof(VoiceInputPolishModelDraft));
        }
        OnPropertyChanged(nameof(VoiceInputApiKeyCredentialName));
        OnPropertyChanged(nameof(VoiceInputPolishApiKeyCredentialName));
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
        OnPropertyChanged(nameof(VoiceInputCompatibilityText));
        OnPropertyChanged(nameof(WidgetVoiceInputTooltipText));
        OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
        OnPropertyChanged(nameof(WidgetVoiceInputIconBrush));
        OnPropertyChanged(nameof(WidgetVoiceInputButtonBrush));
    }

    /// <summary>
    /// True only for the exact RecordingStarted status of the last run. Every other status reads as
    /// not recording.
    /// </summary>
    private bool IsVoiceInputRecording =>
        _voiceInputLastRunStatus == VoiceInput.VoiceInputRunStatus.RecordingStarted;

    private bool IsVoiceInputTranscribing =>
        _voiceInputLastRunStatus == VoiceInput.VoiceInputRunStatus.Transcribing;

    private static bool IsLikelyLocalCodexApi(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || !Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CallerMemberName fills in the caller's name when no property name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The single place where optimize state and detail change. It raises the status, result and
    /// widget notifications together, so every exit path of the optimize flow updates all of them.
    /// </summary>
    private void SetBuiltInOptimizeState(BuiltInOptimizeState state, string detail)
    {
        _builtInOptimizeState = state;
        _builtInOptimizeDetail = detail;
        OnPropertyChanged(nameof(BuiltInOptimizeStatusText));
        OnPropertyChanged(nameof(BuiltInOptimizeDetailText));
        OnPropertyChanged(nameof(BuiltInOptimizeResultTitleText));
        OnPropertyChanged(nameof(BuiltInOptimizeResultDetailText));
        OnPropertyChanged(nameof(WidgetStatusBrush));
        OnPropertyChanged(nameof(WidgetShellBackgroundBrush));
        OnPropertyChanged(nameof(WidgetShellBorderBrush));
        OnPropertyChanged(nameof(WidgetStatusGlyph));
        OnPropertyChanged(nameof(WidgetIssueText));
        OnPropertyChanged(nameof(WidgetIssueDetailText));
        OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
    }

    /// <summary>
    /// When OverallStatus is "OK", ignoring case, only the action text is returned. Otherwise the
    /// status label comes first, for example "Status still &lt;label&gt;; low-token pack ready".
    /// </summary>
    private string BuildBuiltInOptimizeDetail(string zhAction, string enAction)
    {
        var zh = ResolvedLanguage == "zh";
        if (string.Equals(OverallStatus, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return zh ? zhAction : enAction;
        }

        var status = Ui.StatusLabel(OverallStatus);
        return zh ? $"状态仍为{status}；{zhAction}" : $"Status still {status}; {enAction}";
    }
}
