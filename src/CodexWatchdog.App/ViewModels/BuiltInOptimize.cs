/*
 * Holds the result types and default implementations for a quiet-state precheck and an
 * active-conversation stopper. ProcessCodexQuietPrecheck takes a process snapshot through
 * CodexProcessCollector and turns its evidence into a CodexQuietPrecheckResult, which says whether
 * the treatment may run. AlwaysQuietCodexPrecheck and NoopCodexActiveConversationStopper are
 * stateless singletons that never inspect processes and return fixed answers.
 */
using Avalonia;
using Avalonia.Media;
using CodexWatchdog.Collectors;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Each shared instance wraps one next step, and records compare by value, so a freshly built
/// result with the same step equals the matching instance.
/// </summary>
public sealed record BuiltInOptimizeResult(BuiltInOptimizeNextStep NextStep)
{
    public static BuiltInOptimizeResult None { get; } = new(BuiltInOptimizeNextStep.None);
    public static BuiltInOptimizeResult OpenActions { get; } = new(BuiltInOptimizeNextStep.OpenActions);
    public static BuiltInOptimizeResult OpenAccount { get; } = new(BuiltInOptimizeNextStep.OpenAccount);
    public static BuiltInOptimizeResult ConfirmStopActiveChats { get; } = new(BuiltInOptimizeNextStep.ConfirmStopActiveChats);
}

public sealed record CodexQuietPrecheckResult(
    bool CanRunTreatment,
    int ProcessCount,
    int AppServerCount,
    int ActiveConversationCount,
    string Detail)
{
    public static CodexQuietPrecheckResult Quiet { get; } = new(
        CanRunTreatment: true,
        ProcessCount: 0,
        AppServerCount: 0,
        ActiveConversationCount: 0,
        Detail: "No Codex-related processes detected.");
}

public sealed class AlwaysQuietCodexPrecheck : ICodexQuietPrecheck
{
    public static AlwaysQuietCodexPrecheck Instance { get; } = new();

    private AlwaysQuietCodexPrecheck()
    {
    }

    /// <summary>
    /// Cancellation is checked once, and then the fixed Quiet result comes back without looking at
    /// any process.
    /// </summary>
    public Task<CodexQuietPrecheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(CodexQuietPrecheckResult.Quiet);
    }
}

public sealed class ProcessCodexQuietPrecheck : ICodexQuietPrecheck
{
    private readonly IProcessSnapshotSource processSource;

    public ProcessCodexQuietPrecheck(IProcessSnapshotSource processSource)
    {
        this.processSource = processSource;
    }

    public async Task<CodexQuietPrecheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A new collector is built for every check, so no collector state carries over between
            // calls.
            var collector = new CodexProcessCollector(processSource);
            var snapshot = await collector.CollectAsync(cancellationToken);
            var evidence = snapshot.Evidence;

            // A count of zero, or anything below it, maps to the shared Quiet instance and its "no
            // processes" detail.
            if (evidence.ProcessCount <= 0)
            {
                return CodexQuietPrecheckResult.Quiet;
            }

            // When processes are present the treatment is still allowed. ActiveConversationCount
            // is always 0 on this path, so a run with 3 processes reports 3, its app-server count
            // and 0 conversations.
            return new CodexQuietPrecheckResult(
                CanRunTreatment: true,
                ProcessCount: evidence.ProcessCount,
                AppServerCount: evidence.AppServerCount,
                ActiveConversationCount: 0,
                Detail: "Codex process is present; no active conversation signal was detected.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation blocks the treatment and puts the exception
            // message in Detail. Cancellation skips this catch and reaches the caller.
            return new CodexQuietPrecheckResult(
                CanRunTreatment: false,
                ProcessCount: 0,
                AppServerCount: 0,
                ActiveConversationCount: 0,
                Detail: "Unable to verify Codex quiet state: " + ex.Message);
        }
    }
}

public sealed record CodexActiveConversationStopResult(bool Stopped, string Detail);

public sealed class NoopCodexActiveConversationStopper : ICodexActiveConversationStopper
{
    public static NoopCodexActiveConversationStopper Instance { get; } = new();

    private NoopCodexActiveConversationStopper()
    {
    }

    /// <summary>
    /// After a cancellation check this ignores the precheck and always reports Stopped as false.
    /// </summary>
    public Task<CodexActiveConversationStopResult> StopAsync(CodexQuietPrecheckResult precheck, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CodexActiveConversationStopResult(
            Stopped: false,
            Detail: "No active Codex conversation stop operator is configured."));
    }
}
