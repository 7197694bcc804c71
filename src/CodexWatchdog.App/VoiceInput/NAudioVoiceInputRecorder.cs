/*
 * Records from a Windows input device into a 16 kHz, 16-bit mono WAV file. StartAsync opens the
 * file and starts capture, and each 100 ms buffer is appended and flushed. StopAsync asks capture
 * to stop and waits for the RecordingStopped handler. That handler disposes the device and writer,
 * then completes _stopped with the path or the capture exception. IsRecording stays true until the
 * handler clears _waveIn.
 */
using System.Runtime.Versioning;
using NAudio.Wave;

namespace CodexWatchdog.App.VoiceInput;

[SupportedOSPlatform("windows")]
public sealed class NAudioVoiceInputRecorder : IVoiceInputRecorder
{
    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private string _audioPath = "";
    private TaskCompletionSource<string>? _stopped;

    public bool IsRecording => _waveIn is not null;

    public Task<string> StartAsync(string directory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Starting again while recording keeps the current file and returns its path.
        if (IsRecording)
        {
            return Task.FromResult(_audioPath);
        }

        if (WaveInEvent.DeviceCount <= 0)
        {
            throw new InvalidOperationException("No Windows recording device is available.");
        }

        Directory.CreateDirectory(directory);
        _audioPath = Path.Combine(directory, $"voice-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}.wav");
        var format = new WaveFormat(16000, 16, 1);
        _writer = new WaveFileWriter(_audioPath, format);
        // Continuations run asynchronously, so code awaiting StopAsync does not run inside
        // NAudio's stop callback.
        _stopped = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waveIn = new WaveInEvent
        {
            WaveFormat = format,
            BufferMilliseconds = 100
        };
        _waveIn.DataAvailable += (_, args) =>
        {
            // At this format a 100 ms buffer is about 3,200 bytes.
            _writer?.Write(args.Buffer, 0, args.BytesRecorded);
            _writer?.Flush();
        };
        _waveIn.RecordingStopped += (_, args) =>
        {
            _waveIn?.Dispose();
            _waveIn = null;
            // Disposing the writer finishes the WAV file, so the path is handed out only after
            // this point.
            _writer?.Dispose();
            _writer = null;
            if (args.Exception is not null)
            {
                _stopped?.TrySetException(args.Exception);
            }
            else
            {
                _stopped?.TrySetResult(_audioPath);
            }
        };
        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            _waveIn.Dispose();
            _waveIn = null;
            _writer?.Dispose();
            _writer = null;
            throw;
        }
        return Task.FromResult(_audioPath);
    }

    public async Task<string> StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_waveIn is null)
        {
            // When nothing is recording, this returns the last path, or empty text if recording
            // never started.
            return _audioPath;
        }

        var stopped = _stopped ?? new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waveIn.StopRecording();
        // Waits up to 10 seconds, after which WaitAsync throws TimeoutException. Cancellation also
        // throws, but capture has already been asked to stop.
        return await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
    }
}
