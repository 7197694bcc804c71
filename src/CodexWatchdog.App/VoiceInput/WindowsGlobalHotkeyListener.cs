/*
 * Watches all keyboard input through a low-level Windows hook and runs a callback when the
 * configured key is pressed with exactly the configured modifiers. Configure parses the hotkey and
 * installs the hook once, and an invalid hotkey or a null callback removes it. Matching key-downs
 * are swallowed, and the callback runs on the thread pool. Repeats are ignored while a run is in
 * progress, and all other keys pass on to the next hook.
 */
using System.Runtime.InteropServices;

namespace CodexWatchdog.App.VoiceInput;

public sealed class WindowsGlobalHotkeyListener : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeydown = 0x0100;
    private const int WmSyskeydown = 0x0104;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkShift = 0x10;
    /// <summary>
    /// Keeping the delegate in a field keeps it alive while the native hook can still call it.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private nint _hook;
    private Func<Task>? _callback;
    private VoiceInputHotkey _hotkey = VoiceInputHotkey.Invalid;
    private bool _callbackInFlight;

    public WindowsGlobalHotkeyListener()
    {
        _proc = HookCallback;
    }

    public void Configure(string hotkey, Func<Task> callback)
    {
        _hotkey = VoiceInputHotkey.Parse(hotkey);
        _callback = callback;
        if (!_hotkey.IsValid || callback is null)
        {
            Stop();
            return;
        }

        // Reconfiguring an active listener only swaps the hotkey and callback; the existing hook
        // stays installed.
        if (_hook == nint.Zero)
        {
            // A zero module and thread zero install a system-wide hook. Its callback runs on this
            // thread, so the thread must keep pumping messages.
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, nint.Zero, 0);
        }
    }

    public void Stop()
    {
        if (_hook != nint.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Kbdllhookstruct
    {
        public int VkCode;
        public int ScanCode;
        public int Flags;
        public int Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode goes straight on to the next hook. System key-down covers keys pressed
        // while Alt is held.
        if (nCode >= 0 && (wParam == WmKeydown || wParam == WmSyskeydown))
        {
            var info = Marshal.PtrToStructure<Kbdllhookstruct>(lParam);
            if (IsCurrentHotkey(info.VkCode))
            {
                FireCallback();
                // A non-zero return keeps the key from the focused window and from later hooks.
                return 1;
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool IsCurrentHotkey(int vkCode)
    {
        if (!_hotkey.IsValid)
        {
            return false;
        }

        // Modifiers must match exactly: for Ctrl+Alt+V, pressing V with Shift also held does not
        // fire. The generic modifier codes count either the left or the right key.
        return vkCode == _hotkey.VirtualKey
            && IsPressed(VkControl) == _hotkey.Control
            && IsPressed(VkMenu) == _hotkey.Alt
            && IsPressed(VkShift) == _hotkey.Shift;
    }

    private void FireCallback()
    {
        // Key auto-repeat sends more key-downs while the key is held; these are still swallowed
        // but start nothing while a run is in flight.
        var callback = _callback;
        if (callback is null || _callbackInFlight)
        {
            return;
        }

        _callbackInFlight = true;
        // Runs on the thread pool so the hook returns at once, since Windows limits how long a
        // low-level hook may take. The flag clears when the callback finishes or throws.
        _ = Task.Run(async () =>
        {
            try
            {
                await callback();
            }
            finally
            {
                _callbackInFlight = false;
            }
        });
    }

    /// <summary>
    /// The high bit of the result means the key is down at this moment.
    /// </summary>
    private static bool IsPressed(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
}
