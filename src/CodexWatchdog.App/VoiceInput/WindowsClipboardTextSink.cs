/*
 * Types text into the window remembered by WindowsVoiceInputForegroundTracker. It puts the text on
 * the clipboard, reactivates that window, sends a paste keystroke, then restores any earlier
 * clipboard text.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CodexWatchdog.App.VoiceInput;

[SupportedOSPlatform("windows")]
public sealed class WindowsClipboardTextSink : IVoiceInputTextSink
{
    public async Task InsertTextAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var previous = WindowsClipboard.TryReadText();
        WindowsClipboard.SetText(text);
        WindowsVoiceInputForegroundTracker.TryActivateLastExternalWindow();
        // Gives the reactivated window 120 ms to take focus before the keystroke.
        await Task.Delay(TimeSpan.FromMilliseconds(120), cancellationToken);
        WindowsKeyboard.SendPaste();
        // Waits 450 ms so the target can read the clipboard before it is restored. Cancellation
        // during either delay skips the restore. If no earlier text was read, the transcript stays
        // on the clipboard.
        await Task.Delay(TimeSpan.FromMilliseconds(450), cancellationToken);
        if (previous is not null)
        {
            WindowsClipboard.SetText(previous);
        }
    }
}

/// <summary>
/// Unicode text on the Windows clipboard through user32; the clipboard is opened for each call and
/// closed again, and a few retries cover another program holding it for a moment.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsClipboard
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;

    /// <summary>
    /// Null when the clipboard holds no text or cannot be opened.
    /// </summary>
    public static string? TryReadText()
    {
        if (!IsClipboardFormatAvailable(CfUnicodeText) || !Open()) return null;
        try
        {
            var handle = GetClipboardData(CfUnicodeText);
            var pointer = handle == nint.Zero ? nint.Zero : GlobalLock(handle);
            if (pointer == nint.Zero) return null;
            try { return Marshal.PtrToStringUni(pointer); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    public static void SetText(string text)
    {
        if (!Open()) throw new Win32Exception(Marshal.GetLastWin32Error(), "The clipboard could not be opened.");
        try
        {
            EmptyClipboard();
            var bytes = (text.Length + 1) * 2;
            var handle = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (handle == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var pointer = GlobalLock(handle);
            if (pointer == nint.Zero)
            {
                GlobalFree(handle);
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
            Marshal.WriteInt16(pointer, text.Length * 2, 0);
            GlobalUnlock(handle);
            // On success the clipboard owns the memory; otherwise it is freed here.
            if (SetClipboardData(CfUnicodeText, handle) == nint.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                GlobalFree(handle);
                throw new Win32Exception(error);
            }
        }
        finally { CloseClipboard(); }
    }

    private static bool Open()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(nint.Zero)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint hMem);
}

/// <summary>
/// Sends Ctrl+V to the foreground window as four synthetic key events.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsKeyboard
{
    private const byte VkControl = 0x11;
    private const byte VkV = 0x56;
    private const uint KeyeventfKeyup = 0x0002;

    public static void SendPaste()
    {
        keybd_event(VkControl, 0, 0, 0);
        keybd_event(VkV, 0, 0, 0);
        keybd_event(VkV, 0, KeyeventfKeyup, 0);
        keybd_event(VkControl, 0, KeyeventfKeyup, 0);
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
}
