/*
 * Carries an offline-toolkit outcome: its state, reason, action, and whether a process started.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record CndOfflineToolkitResult(
    CndOfflineToolkitState State,
    string Reason,
    CndOfflineAction Action,
    bool ProcessStarted);
