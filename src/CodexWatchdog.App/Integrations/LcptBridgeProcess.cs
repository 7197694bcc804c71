using System.Diagnostics;
using System.Text;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// Runs one short-lived LCpt child (installer, host control, host_config): the given stdin text,
/// stdout captured up to a byte cap, stderr drained and dropped.
/// </summary>
public static class LcptBridgeProcess
{
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// No shell and no window; the caller adds the arguments through ArgumentList.
    /// </summary>
    public static ProcessStartInfo StartInfo(string executable, string workingDirectory) => new()
    {
        FileName = executable,
        WorkingDirectory = workingDirectory,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardInputEncoding = new UTF8Encoding(false),
    };

    /// <summary>
    /// Past the timeout the child is killed and OperationCanceledException is thrown with the
    /// caller's token untouched; stdout longer than maxBytes, or not strict UTF-8, throws
    /// InvalidDataException.
    /// </summary>
    public static async Task<(int ExitCode, string Stdout)> RunAsync(
        ProcessStartInfo start, string stdin, TimeSpan timeout, CancellationToken ct, int maxBytes)
    {
        using var process = Process.Start(start) ?? throw new InvalidOperationException("LCpt process did not start.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null, deadline.Token);
            var stdout = ReadCappedAsync(process.StandardOutput.BaseStream, maxBytes, deadline.Token);
            await process.StandardInput.BaseStream.WriteAsync(Utf8.GetBytes(stdin), deadline.Token);
            process.StandardInput.Close();
            var output = await stdout;
            await process.WaitForExitAsync(deadline.Token);
            await stderr;
            try { return (process.ExitCode, Utf8.GetString(output)); }
            catch (DecoderFallbackException) { throw new InvalidDataException("LCpt reply is not UTF-8."); }
        }
        catch
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            throw;
        }
    }

    private static async Task<byte[]> ReadCappedAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (body.Length + read > maxBytes) throw new InvalidDataException("LCpt reply is too large.");
            body.Write(buffer, 0, read);
        }
        return body.ToArray();
    }
}
