using System.Runtime.ExceptionServices;
using System.Text;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptChannelException : Exception
{
    public LcptChannelException(
        string reason,
        bool requestMayHaveExecuted)
        : base(reason)
    {
        Reason = reason;
        RequestMayHaveExecuted = requestMayHaveExecuted;
    }

    public string Reason { get; }
    public bool RequestMayHaveExecuted { get; }
}

// Exactly one JSONL request and one reply per exchange. Bounded per-read
// staging buffer: a large reply is streamed into the capped accumulator,
// never one unbounded read-to-EOF materialization.
public sealed class LcptJsonlChannel : IAsyncDisposable
{
    /// <summary>
    /// Strict decoder: invalid UTF-8 in a request or reply throws instead of being replaced
    /// silently.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    private readonly Stream _input;
    private readonly Stream _output;
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly byte[] _buffer = new byte[4096];
    private int _start;
    private int _end;
    private int _responseLimit;
    private bool _poisoned;
    private bool _closing;
    private bool _disposed;

    public LcptJsonlChannel(
        Stream input,
        Stream output,
        int responseLimit = 1048576)
    {
        _input = input;
        _output = output;
        _responseLimit = responseLimit;
    }

    public async Task<string> ExchangeAsync(
        string frame,
        TimeSpan deadline,
        CancellationToken ct)
    {
        using var deadlineSource = new CancellationTokenSource(deadline);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct, deadlineSource.Token);
        // Waiting for the lock also counts against the deadline, so a queued exchange can time out
        // before it sends anything.
        await _serial.WaitAsync(linked.Token);
        try
        {
            if (_disposed || _closing || _poisoned)
            {
                throw new LcptChannelException("channel_closed", false);
            }
            var requestTransmitted = false;
            try
            {
                // The flag is set before the write, so any failure from here on reports that the
                // request may have executed, since a partial write cannot be ruled out.
                var line = Utf8.GetBytes(frame + "\n");
                requestTransmitted = true;
                await _output.WriteAsync(line, linked.Token);
                await _output.FlushAsync(linked.Token);
                return await ReadLineAsync(linked.Token);
            }
            catch (OperationCanceledException)
                when (deadlineSource.IsCancellationRequested
                    && !ct.IsCancellationRequested)
            {
                _poisoned = true;
                throw new LcptChannelException(
                    "exchange_deadline_exceeded",
                    requestTransmitted);
            }
            catch (OperationCanceledException)
            {
                _poisoned = true;
                throw;
            }
            catch (LcptChannelException)
            {
                // ReadLineAsync marks the channel failed before rethrowing.
                throw;
            }
            catch (IOException)
            {
                _poisoned = true;
                throw new LcptChannelException(
                    "channel_failed",
                    requestTransmitted);
            }
            catch (ObjectDisposedException)
            {
                _poisoned = true;
                throw new LcptChannelException(
                    "channel_failed",
                    requestTransmitted);
            }
        }
        finally
        {
            _serial.Release();
        }
    }

    // One reply line, bounded: streams through the fixed staging buffer so the
    // cap is enforced before unbounded allocation, and never reads past the
    // line break (a second line is never consumed here).
    private async Task<string> ReadLineAsync(CancellationToken ct)
    {
        using var body = new MemoryStream();
        while (true)
        {
            // Bytes left after a previous newline stay in the buffer between exchanges and are
            // read first.
            if (_start == _end)
            {
                _end = await _input.ReadAsync(_buffer, ct);
                _start = 0;
                if (_end == 0)
                {
                    _poisoned = true;
                    throw new LcptChannelException(
                        "channel_closed", true);
                }
            }
            var newline = Array.IndexOf(
                _buffer, (byte)'\n', _start, _end - _start);
            var available = (newline >= 0 ? newline : _end) - _start;
            // The +1 counts the newline, so with the default 1048576 cap the largest body is
            // 1048575 bytes, excluding the break.
            if (body.Length + available + 1 > _responseLimit)
            {
                _poisoned = true;
                throw new LcptChannelException("reply_too_large", true);
            }
            body.Write(_buffer, _start, available);
            _start += available;
            if (newline >= 0)
            {
                // Skips past the newline itself; anything after it stays buffered for the next
                // read.
                _start = newline + 1;
                break;
            }
        }
        // Strict decode after the whole bounded reply is buffered: a split
        // multi-byte sequence straddling a read is never a false invalid
        // sequence.
        var line = body.ToArray();
        var length = line.Length;
        // A trailing carriage return (byte 13) is dropped so CRLF replies are accepted; an empty
        // line, or one holding only CR, poisons the channel.
        if (length > 0 && line[length - 1] == 13)
        {
            length--;
        }
        if (length == 0)
        {
            _poisoned = true;
            throw new LcptChannelException("channel_failed", true);
        }
        return Utf8.GetString(line, 0, length);
    }

    public async ValueTask DisposeAsync()
    {
        // Quiesce immediately: an exchange already entering/queued after
        // stop must fail without sending, never deadlock stop, and the
        // transports are released only after the serial exchange completes.
        _closing = true;
        // Waits for any running exchange to finish first, so streams are never disposed under an
        // active read or write. A second call returns early.
        await _serial.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            await _output.DisposeAsync();
            await _input.DisposeAsync();
        }
        finally
        {
            _serial.Release();
        }
    }
}
