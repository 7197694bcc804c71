/*
 * Types text into the window remembered by WindowsVoiceInputForegroundTracker. It puts the text on
 * the clipboard, reactivates that window, sends a paste keystroke, then restores any earlier
 * clipboard text.
 */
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
