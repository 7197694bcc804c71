/*
 * The widget's voice flow. The voice button, the hotkey, the auto-stop timer and switching voice
 * input off all run ExecuteVoiceInputAsync, which toggles the controller once (start recording, or
 * stop, transcribe, polish and paste), shows each status on the view model and starts or stops the
 * countdown ring with the recording. A failure, such as the unsupported recorder off Windows, ends
 * the run as TranscriptionFailed with its message instead of leaving an event handler.
 */
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// With stoppingRecording set (auto-stop, voice input switched off) a recording in progress is
    /// ended and none is started. A call that arrives while a run is in flight is dropped.
    /// </summary>
    private async Task ExecuteVoiceInputAsync(bool stoppingRecording)
    {
        if (_voiceInputClickInFlight) return;
        if (stoppingRecording && !_voiceInputController.IsRecording)
        {
            StopVoiceInputAutoStopTimer();
            return;
        }

        _voiceInputClickInFlight = true;
        var model = _voiceInputModel;
        using var cancellation = new CancellationTokenSource();
        _voiceInputCancellation = cancellation;
        VoiceInputRunResult result;
        try
        {
            if (_voiceInputController.IsRecording)
            {
                StopVoiceInputAutoStopTimer();
                model?.ApplyVoiceInputRunResult(new VoiceInputRunResult(VoiceInputRunStatus.Transcribing, ""));
            }
            result = await _voiceInputController.ToggleAsync(model?.VoiceInputConfig ?? VoiceInputConfig.CreateDefault(), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Only switching voice input off cancels a run.
            result = VoiceInputRunResult.Disabled;
        }
        catch (Exception exception)
        {
            result = new VoiceInputRunResult(VoiceInputRunStatus.TranscriptionFailed, exception.Message);
        }
        finally
        {
            _voiceInputCancellation = null;
            _voiceInputClickInFlight = false;
        }

        if (result.Status == VoiceInputRunStatus.RecordingStarted)
        {
            StartVoiceInputAutoStopTimer();
            // A click on the widget took the focus; give it back to the window being dictated into.
            WindowsVoiceInputForegroundTracker.TryActivateLastExternalWindow();
        }
        else
        {
            StopVoiceInputAutoStopTimer();
        }
        model?.ApplyVoiceInputRunResult(result);
    }
}
