/*
 * Starts the registered launcher as a hidden child process in panel-bridge mode with all three
 * standard streams redirected, then does a rendezvous handshake over a JSON-lines channel on its
 * raw stdout and stdin before returning a connection. The discovered registration supplies the
 * launcher path, install directory and rendezvous key. A local Stop function is shared by both
 * failure paths and the returned connection, and it shuts the process down and drains stderr.
 */
using System.Diagnostics;
using System.Text;

namespace CodexWatchdog.App.Integrations;

internal static class LcptPanelProcess
{
    internal static Task<LcptPanelConnection> ConnectAsync(CancellationToken ct) =>
        ConnectAsync(LcptInstallationDiscovery.ReadRegistration, ct);

    internal static async Task<LcptPanelConnection> ConnectAsync(
        Func<LcptRegistration?>? discover,
        CancellationToken ct)
    {
        // A null delegate falls back to the registry reader, and a null registration fails here
        // before any process is started.
        LcptRegistration registration = (discover ?? LcptInstallationDiscovery.ReadRegistration)() ?? throw new LcptException(
            "host_install_required", "LCPT belum terpasang.", "VALLELIA");
        ProcessStartInfo start = new()
        {
            FileName = registration.LauncherPath,
            Arguments = $"panel-bridge --protocol {LcptPanelProtocol.Version}",
            WorkingDirectory = registration.InstallDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        Process? owned = Process.Start(start) ?? throw new LcptException(
            "panel_unavailable", "LCPT tidak dapat menjalankan Panel Bridge.", "VALLELIA");
        // Stderr is drained from the start so a full error pipe cannot stall the bridge.
        Task stderr = DiscardErrorAsync(owned.StandardError);
        // The channel reads the raw stdout stream, so no reader buffers past the handshake line.
        var channel = new LcptJsonlChannel(owned.StandardOutput.BaseStream, owned.StandardInput.BaseStream);
        // Waits up to 5 seconds for a normal exit and kills the process only if it is still
        // running after that. The Process is disposed in every case, and the stderr drain then
        // gets one more second to finish.
        async ValueTask Stop()
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await owned.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // The process may exit between the timeout and the kill, so those exceptions are
                // ignored.
                try { if (!owned.HasExited) owned.Kill(); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            finally { owned.Dispose(); }
            try { await stderr.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (Exception e) when (e is TimeoutException or IOException or ObjectDisposedException) { }
        }
        try
        {
            // This id must match the one passed to Response below, or the reply is not accepted as
            // the answer to this request.
            var selectRendezvous = new LcptRequest("req_rendezvous_select", "selectRendezvous");
            selectRendezvous = selectRendezvous with
            {
                Params = new
                {
                    rendezvousKey = registration.RendezvousKey
                }
            };
            // The handshake is bounded by a 150-second limit as well as by the caller's token.
            string line = await channel.ExchangeAsync(
                LcptPanelProtocol.Frame(selectRendezvous), TimeSpan.FromSeconds(150), ct);
            LcptResponse<LcptProtocolView> response = LcptPanelProtocol.Response<LcptProtocolView>(
                line, "req_rendezvous_select");
            if (!response.Ok || response.Result is null)
                throw new LcptException(response.Error?.Code ?? "panel_unavailable", response.Error?.Message
                    ?? "Panel Bridge tidak mengembalikan protocol view.");
            // Rejects a bridge that answers for a different rendezvous key than the one this
            // installation registered.
            if (response.Result.RendezvousKey != registration.RendezvousKey)
                throw new LcptException("panel_unavailable", "Panel Bridge mengikat installation yang salah.",
                    "VALLELIA");
            return new LcptPanelConnection(channel, Stop);
        }
        catch (OperationCanceledException error) when (ct.IsCancellationRequested)
        {
            // This branch runs only when the caller cancelled; a cancellation that the caller did
            // not request goes to the general handler instead.
            await channel.DisposeAsync();
            await Stop();
            throw new LcptException("panel_unavailable", "Muat tab LCPT dibatalkan.", "VALLELIA", true, error);
        }
        catch (Exception error)
        {
            await channel.DisposeAsync();
            await Stop();
            // Errors from the response checks pass through unchanged, and anything else is
            // wrapped.
            if (error is LcptException) throw;
            throw new LcptException("panel_unavailable",
                "LCPT Panel Bridge tidak tersedia atau melewati batas waktu.", "VALLELIA", true, error);
        }
    }

    /// <summary>
    /// Reads stderr in 512-character chunks and discards them until end of stream, with no token,
    /// so only closing the pipe ends it.
    /// </summary>
    private static async Task DiscardErrorAsync(StreamReader reader)
    {
        char[] buffer = new char[512];
        try
        {
            while (await reader.ReadAsync(buffer.AsMemory(), CancellationToken.None) > 0) { }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }
}
