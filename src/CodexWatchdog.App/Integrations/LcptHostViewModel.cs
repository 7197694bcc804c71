/*
 * Presents the LCpt host integration to the UI. It sends start, status, pause, resume and exit
 * operations to an ILcptHostTransport, turns each reply into a state string that drives the
 * localized status text and the marker brush, and raises PropertyChanged after each change.
 * RunAsync is the single gate for host calls: the _busy and _exitRequested flags keep calls from
 * overlapping, and _operationFinished lets an exit wait for the call in flight. Enabling runs a
 * status check, an optional install through InstallRequested, and persistence through saveEnabled,
 * in that order, before the host is started.
 */
using System.ComponentModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptHostViewModel : INotifyPropertyChanged
{
    private ILcptHostTransport transport;
    private Action<bool> saveEnabled;
    private bool _enabled;
    private bool _busy;
    private bool _exitRequested;
    /// <summary>
    /// Completed in the finally of each host call or install, so TryExitAsync can wait for the
    /// current operation to end before sending exit.
    /// </summary>
    private TaskCompletionSource? _operationFinished;
    /// <summary>
    /// Holds either a snapshot state from a successful reply or a failure reason; values with no
    /// arm of their own fall to the default arms of the status text and the marker brush.
    /// </summary>
    private string _state = "not_checked";
    /// <summary>
    /// Snapshot of the last reply; set to null after a thrown transport error, which turns
    /// CanControl off.
    /// </summary>
    private LcptHostSnapshot? _snapshot;
    private string _language = "zh";
    /// <summary>
    /// Set by an exit that was not confirmed and cleared only by a later confirmed exit; drives the
    /// exit warning.
    /// </summary>
    private bool _exitUnconfirmed;

    /// <summary>
    /// A throwing readEnabled counts as disabled, so construction does not fail on an unreadable
    /// stored setting.
    /// </summary>
    public LcptHostViewModel(ILcptHostTransport transport, Func<bool> readEnabled, Action<bool> saveEnabled)
    { this.transport = transport; this.saveEnabled = saveEnabled; _enabled = ReadEnabled(readEnabled); }

    public string Language
    {
        get => _language;
        set
        {
            _language = value;
            Notify();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public Func<CancellationToken, Task<LcptInstallResult>>? InstallRequested { get; set; }
    public Func<Task>? InlineConfigRequested { get; set; }
    public bool Enabled => _enabled;
    /// <summary>
    /// Also false while an exit is requested, so enable, refresh and pause stand down during exit.
    /// </summary>
    public bool IsNotBusy => !_busy && !_exitRequested;
    public bool MarkerVisible => _enabled;
    /// <summary>
    /// Pause, resume and settings need a snapshot, so they stay off until a reply has carried one.
    /// </summary>
    public bool CanControl => _enabled && IsNotBusy && _snapshot != null;
    public bool ExitWarningVisible => _exitUnconfirmed;
    public string ExitWarningText => _language == "zh"
        ? "上次退出尚未确认，LCwd 保持运行。请稍后从托盘再次选择退出。"
        : "The last exit was unconfirmed; LCwd remains open. Retry Exit from the tray.";

    public string EnableText => _language == "zh" ? "开启 LCpt（已有安装将直接接入）" : "Enable LCpt (reuse an existing installation)";
    public string ConfigText => _language == "zh" ? "LCpt 设置" : "LCpt settings";
    public string RefreshText => _language == "zh" ? "刷新状态" : "Refresh status";
    /// <summary>
    /// A missing snapshot reads as not paused, so the button offers Pause.
    /// </summary>
    public string PauseText => _language == "zh"
        ? (_snapshot?.Paused ?? false ? "恢复 LCpt" : "暂停 LCpt")
        : (_snapshot?.Paused ?? false ? "Resume LCpt" : "Pause LCpt");

    public string StatusText => _language == "zh"
        ? ChineseStatus
        : EnglishStatus;

    private string EnglishStatus => _state switch
    {
        "not_checked" => "LCpt is off; no downloads or startup.",
        "working" => "LCpt is processing…",
        "installing" => "Installing LCpt after confirmation…",
        "release_unavailable" => "The trusted LCpt 0.2.7+ panel package is not published yet. Nothing downloaded; use the verified local candidate for review.",
        "install_cancelled" => "LCpt installation cancelled; nothing downloaded.",
        "running" => _snapshot?.Configured ?? false ? "LCpt is running" : "LCpt started; configure accounts and scope.",
        "paused" => "LCpt is paused; opening settings will not resume it.",
        "pausing" => "LCpt is pausing safely…",
        "unconfigured" => "LCpt needs configuration. Open LCpt settings.",
        "stopped" => "LCpt is stopped",
        "exited" => "LCpt exit confirmed",
        "exit_pending" => "LCpt exit is unconfirmed. LCwd remains open; retry Exit from the tray.",
        "host_install_required" => "LCpt 0.2.6+ is required. Trusted installer source pending; nothing downloaded.",
        "host_upgrade_required" => "Upgrade LCpt to host protocol v1 (0.2.6+); existing data is unchanged.",
        "disabled" => "LCpt automatic attachment is off. Data and saved pause are unchanged.",
        "host_timeout" => "LCpt timed out; state is unconfirmed. No forced termination; retry.",
        _ => "LCpt state is unconfirmed. Check installation or retry; tasks were not force-killed."
    };

    private string ChineseStatus => _state switch
    {
        "not_checked" => "LCpt：未启用；不会下载或启动。",
        "working" => "LCpt：正在处理，请稍候…",
        "installing" => "LCpt：已确认，正在校验并安装…",
        "release_unavailable" => "LCpt 0.2.7+ 内置面板安装包尚未公开发布；未下载旧版。当前请使用已验证的本地候选包。",
        "install_cancelled" => "已取消安装 LCpt，未下载任何文件。",
        "running" => _snapshot?.Configured ?? false ? "LCpt 正在运行" : "LCpt 已启动，请完成账户与范围配置。",
        "paused" => "LCpt 已暂停；打开设置不会恢复后台任务。",
        "pausing" => "LCpt 正在安全暂停…",
        "stopped" => "LCpt 已停止",
        "unconfigured" => "LCpt 尚未配置，请打开设置。",
        "exited" => "LCpt 已确认退出",
        "exit_pending" => "LCpt 尚未确认退出，LCwd 已保留运行；请稍后从托盘重试退出。",
        "host_install_required" => "未发现兼容安装。需安装 LCpt 0.2.6+；可信安装源尚未就绪，未下载任何文件。",
        "host_upgrade_required" => "LCpt 接口需升级到 0.2.6+；现有安装和数据保持不变。",
        "disabled" => "已关闭 LCpt 自动接入；不删除数据、不改写 LCpt 的暂停设置。",
        "host_timeout" => "LCpt 响应超时，状态未确认；未强制终止 LCpt，可重试。",
        _ => "LCpt 状态未确认，请检查安装或重试；未强制结束任务。"
    };
    /// <summary>
    /// Builds a new brush on each read. Example: state "running" with Configured false fails the
    /// first arm's guard and matches no list, so it gets the last colour, as do failure reasons
    /// such as host_operation_failed.
    /// </summary>
    public IBrush MarkerBrush => _state switch
    {
        "running" when _snapshot?.Configured ?? false => new SolidColorBrush(Color.Parse("#2C9D79")),
        "stopped" or "paused" or "unconfigured" or "not_checked" => new SolidColorBrush(Color.Parse("#E6B54A")),
        "working" or "pausing" => new SolidColorBrush(Color.Parse("#68B7D6")),
        _ => new SolidColorBrush(Color.Parse("#DF766C"))
    };

    /// <summary>
    /// Contacts the host only when the stored setting was on.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    { if (_enabled) await RunAsync("start", ct); }

    public async Task SetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        // Ignored while a host call, an install or an exit is in progress.
        if (!IsNotBusy) return;
        if (!enabled)
        {
            // Disabling saves first and never contacts the host; if saving throws, TrySaveEnabled
            // has set host_config_failed and _enabled stays true.
            if (!TrySaveEnabled(false)) return;
            _enabled = false;
            _state = "disabled";
            Notify();
            return;
        }

        // A null result (gated call) or a failed check stops the enable below before anything is
        // saved.
        var check = await RunAsync("status", ct);
        if (_exitRequested) return;
        var newlyInstalled = false;
        // Only the install-required reason starts the installer, and only when a handler is
        // attached.
        if (check?.Reason == "host_install_required" && InstallRequested != null)
        {
            // The install runs outside RunAsync, so it sets the busy flag and completion source
            // itself, letting a concurrent exit wait for it too.
            var finished = _operationFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _busy = true; _state = "installing"; Notify();
            try
            {
                var installed = await InstallRequested(ct);
                // A declined, unavailable or failed install leaves its reason as the state and
                // keeps the feature off.
                if (!installed.Success) { _state = installed.Reason; return; }
                newlyInstalled = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _state = "install_failed"; return; }
            finally { _busy = false; _operationFinished = null; finished.TrySetResult(); Notify(); }
            // Re-checks so the enable goes ahead only when the new installation answers
            // successfully.
            check = await RunAsync("status", ct);
        }
        if (_exitRequested || check == null || !check.Success) { Notify(); return; }
        // Saved before _enabled changes, so a failed save leaves memory and storage in agreement.
        if (!TrySaveEnabled(true)) return;
        _enabled = true;
        Notify();
        var started = await RunAsync("start", ct);
        // Example: after a fresh install, a start reply whose snapshot has Configured false opens
        // the inline configuration.
        if (newlyInstalled && started?.Snapshot is { Configured: false } && InlineConfigRequested != null)
            await InlineConfigRequested();
    }

    public async Task RefreshAsync(CancellationToken ct)
    { if (_enabled && IsNotBusy) await RunAsync("status", ct); }

    /// Settings status and navigation are observe-only; they never start or change LCpt.
    public async Task InspectAsync(CancellationToken ct = default)
    { await RunAsync("status", ct); }

    public async Task PauseOrResumeAsync(CancellationToken ct = default)
    { if (CanControl) await RunAsync(_snapshot?.Paused ?? false ? "resume" : "pause", ct); }

    public async Task OpenConfigAsync(CancellationToken ct)
    { if (CanControl && InlineConfigRequested != null) await InlineConfigRequested(); }

    public async Task<bool> TryExitAsync(CancellationToken ct)
    {
        // A second exit request while one is pending returns false at once.
        if (_exitRequested) return false;
        _exitRequested = true; Notify();
        try
        {
            // Waiting here keeps the exit call from being turned away by the busy gate in
            // RunAsync.
            var pending = _operationFinished?.Task;
            if (pending != null) await pending.WaitAsync(ct);
            var reply = await RunAsync("exit", ct);
            // An install-required reply counts as exited, since no host is installed to stop; any
            // other outcome without confirmation keeps the app open.
            if (reply?.Reason == "host_install_required" || reply?.ExitConfirmed == true)
            {
                _exitUnconfirmed = false; Notify();
                return true;
            }
            _exitUnconfirmed = true;
            // Only a successful but unconfirmed reply sets exit_pending; a failed one keeps the
            // failure state that RunAsync stored.
            if (reply?.Success == true) { _state = "exit_pending"; Notify(); }
            else Notify();
            return false;
        }
        finally { _exitRequested = false; Notify(); }
    }

    private async Task<LcptHostReply?> RunAsync(string operation, CancellationToken ct)
    {
        // Returns null while another call is active, and during an exit lets only the exit
        // operation through.
        if (_busy || _exitRequested && operation != "exit") return null;
        var finished = _operationFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true; _state = "working"; Notify();
        try
        {
            var reply = await transport.InvokeAsync(operation, ct);
            // A successful reply takes its state from the snapshot, a failed one uses its reason.
            _snapshot = reply.Snapshot; _state = reply.Success ? reply.Snapshot.State : reply.Reason;
            return reply;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _snapshot = null; _state = "host_operation_failed"; return new LcptHostReply(false, _state, null); }
        finally { _busy = false; _operationFinished = null; finished.TrySetResult(); Notify(); }
    }

    /// <summary>
    /// A null property name signals that all properties changed, so bindings re-read every computed
    /// text and brush.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new(null));

    private bool TrySaveEnabled(bool enabled)
    {
        try
        {
            saveEnabled(enabled);
            return true;
        }
        catch
        {
            // Callers return early on false, so this state stays on screen.
            _state = "host_config_failed";
            Notify();
            return false;
        }
    }

    private static bool ReadEnabled(Func<bool> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return false;
        }
    }
}
