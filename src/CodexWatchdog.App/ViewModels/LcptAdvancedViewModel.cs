/*
 * Reads network, voice and data-governance status from the client one after another and turns the
 * results into display text. The `_busy` and `_accepting` flags gate new reads. A generation
 * counter lets `QuiesceAsync` or a newer read discard results that arrive late. `_active` holds a
 * completion source, which lets `QuiesceAsync` wait for the running read to end. Each state change
 * raises `PropertyChanged` with an empty name, so bindings refresh every property at once.
 */
using System.ComponentModel;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

public sealed class LcptAdvancedViewModel(LcptAdvancedClient client) : INotifyPropertyChanged
{
    private LcptAdvancedClient _client = client;
    private bool _busy, _accepting = true;
    private long _generation;
    private TaskCompletionSource? _active;
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsBusy => _busy;
    public bool IsNotBusy => !_busy && _accepting;
    public string StateText { get; private set; } = "尚未读取高级能力状态";
    public string NetworkText { get; private set; } = "未知";
    public string VoiceText { get; private set; } = "未知";
    public string GovernanceText { get; private set; } = "未知";

    public async Task OpenAsync(CancellationToken ct = default)
    {
        // Ignores the call while a read is running, and after `QuiesceAsync` until
        // `ResumeAccepting`.
        if (!IsNotBusy) return;
        var generation = ++_generation;
        // `RunContinuationsAsynchronously` makes a waiter in `QuiesceAsync` resume off this thread
        // rather than inline inside `finally`.
        var finished = _active = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true; Changed();
        try
        {
            var network = await _client.ReadNetworkAsync(ct);
            var voice = await _client.ReadVoiceAsync(ct);
            var g = await _client.ReadGovernanceAsync(ct);
            // `QuiesceAsync` bumps `_generation`, so a read it overtook is dropped here and the
            // texts keep their earlier values.
            if (generation != _generation) return;
            NetworkText = "A2A：" + State(network.A2a.State) + "；WLa 可选映射：" + State(network.Wla.State);
            VoiceText = $"LCpt 跨设备语音：{State(network.Voice.State)}；已授权设备目录：{voice.Devices} 项";
            GovernanceText = "数据治理：" + State(g.State) + "；保留调度器：" + State(g.RetentionScheduler);
            StateText = "只读状态已更新；没有开始录音、创建新权限或执行删除。";
        }
        catch (Exception ex) when (ex is LcptPanelException or OperationCanceledException)
        {
            if (generation != _generation) return;
            // On failure, all three values are replaced rather than left showing possibly outdated
            // status.
            NetworkText = VoiceText = GovernanceText = "当前不可确认";
            StateText = ex is LcptPanelException l && l.Reason == "lcpt_paused"
                ? "后端已暂停；高级接口需恢复后再读取，未自动恢复。"
                : "高级接口状态读取未完成，未执行任何业务操作。";
        }
        finally { _busy = false; _active = null; finished.TrySetResult(); Changed(); }
    }

    public async Task QuiesceAsync(CancellationToken ct)
    {
        // Stops new reads and invalidates the running one before waiting; cancelling `ct` ends the
        // wait early while the read keeps running.
        _accepting = false; _generation++; var a = _active;
        if (a != null) await a.Task.WaitAsync(ct);
    }
    
    public void ResumeAccepting() { _accepting = true; Changed(); }

    /// <summary>
    /// Maps a backend state code to display text; any code not listed falls through to the unknown
    /// text.
    /// </summary>
    private static string State(string value) => value switch
    {
        "available" => "可用",
        "unconfigured" => "尚未配置",
        "disabled" => "已停用",
        "profile_only" => "仅映射就绪，非送达证明",
        _ => "未知"
    };

    private void Changed() => PropertyChanged?.Invoke(this, new(""));
}
