/*
 * Holds the states and next-step hints of a built-in optimize run.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
    /// <summary>
    /// Values run from 0 (Idle) to 13 (Failed), so an unset field is Idle. Reordering members
    /// shifts every later number.
    /// </summary>
    public enum BuiltInOptimizeState
    {
        Idle,
        Running,
        Completed,
        NeedsConfirmation,
        NoAction,
        Blocked,
        StopActiveChatsConfirmation,
        CodexBusy,
        TreatmentAwaitingResult,
        TreatmentUnknown,
        TreatmentStillPresent,
        TreatmentExhausted,
        TreatmentResolved,
        Failed
    }

    /// <summary>
    /// None is 0 and therefore the value of any unset next step.
    /// </summary>
    public enum BuiltInOptimizeNextStep
    {
        None,
        OpenActions,
        OpenAccount,
        ConfirmStopActiveChats
    }
}
