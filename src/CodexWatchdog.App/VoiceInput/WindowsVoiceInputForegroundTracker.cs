/*
 * Remembers the last foreground window owned by another process and brings it back to the front on
 * request, so pasted text lands where the user was working. Both methods do nothing off Windows,
 * and all callers share the single static handle.
 */
using System.Runtime.InteropServices;

namespace CodexWatchdog.App.VoiceInput;

internal static class WindowsVoiceInputForegroundTracker
{
    private static nint _lastExternalWindow;

    public static void RememberCurrentForegroundWindow(int currentProcessId)
    {
        if (!OperatingSystem.IsWindows()) return;
        var window = GetForegroundWindow();
        if (window == nint.Zero) return;

        GetWindowThreadProcessId(window, out var processId);
        // Windows of this process and a zero process id are ignored, so focusing the app's own
        // window keeps the earlier target.
        if (processId == 0 || processId == currentProcessId) return;
        _lastExternalWindow = window;
    }

    public static void TryActivateLastExternalWindow()
    {
        // IsWindow rejects a handle whose window has since closed.
        if (!OperatingSystem.IsWindows() || _lastExternalWindow == nint.Zero || !IsWindow(_lastExternalWindow)) return;
        SetForegroundWindow(_lastExternalWindow);
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
