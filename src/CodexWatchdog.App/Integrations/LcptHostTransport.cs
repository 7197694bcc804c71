using System.ComponentModel;
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// The host's answer to one control operation. Reason holds the failure code, or the host's own
/// word on success; ExitConfirmed is set only by an exit the host has carried out.
/// </summary>
public sealed record LcptHostReply(bool Success, string Reason, LcptHostSnapshot? Snapshot, bool ExitConfirmed = false);

/// <summary>
/// Host control (channel A): one short-lived "launcher host-control --protocol 1" run per
/// operation, the request from LcptHostProtocol on stdin and one JSON reply on stdout:
/// {"ok","reason","exit_confirmed","snapshot":{version,instance_id,state,paused,configured,runtime,
/// desktop_running,pending_count}}. With no registered installation every operation answers
/// host_install_required, which also lets LCwd exit.
/// </summary>
public sealed class LcptHostTransport : ILcptHostTransport
{
    public const int ProtocolVersion = 1;
    private readonly Func<LcptRegistration?> discover;

    public LcptHostTransport(Func<LcptRegistration?>? discover = null) =>
        this.discover = discover ?? LcptInstallationDiscovery.ReadRegistration;

    public async Task<LcptHostReply> InvokeAsync(string operation, CancellationToken ct)
    {
        var request = LcptHostProtocol.Request(operation);
        LcptRegistration? registration;
        try { registration = discover(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { return new LcptHostReply(false, "host_install_required", null); }
        if (registration is null || !File.Exists(registration.LauncherPath))
            return new LcptHostReply(false, "host_install_required", null);
        var start = LcptBridgeProcess.StartInfo(registration.LauncherPath, registration.InstallDir);
        foreach (var argument in new[] { "host-control", "--protocol", ProtocolVersion.ToString() })
            start.ArgumentList.Add(argument);
        try
        {
            var (_, stdout) = await LcptBridgeProcess.RunAsync(start, request, LcptHostProtocol.Deadline(operation), ct, 65536);
            return Parse(stdout);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new LcptHostReply(false, "host_timeout", null); }
        catch (Exception e) when (e is IOException or InvalidDataException or Win32Exception or InvalidOperationException)
        { return new LcptHostReply(false, "host_unavailable", null); }
    }

    private static LcptHostReply Parse(string stdout)
    {
        try
        {
            using var document = JsonDocument.Parse(stdout);
            var root = document.RootElement;
            var ok = root.GetProperty("ok").GetBoolean();
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : "";
            var exit = root.TryGetProperty("exit_confirmed", out var x) && x.GetBoolean();
            LcptHostSnapshot? snapshot = null;
            if (root.TryGetProperty("snapshot", out var s) && s.ValueKind == JsonValueKind.Object)
                snapshot = new LcptHostSnapshot(
                    Text(s, "version"), Text(s, "instance_id"), Text(s, "state"), s.GetProperty("paused").GetBoolean(),
                    s.GetProperty("configured").GetBoolean(), Text(s, "runtime"),
                    s.GetProperty("desktop_running").GetBoolean(), s.GetProperty("pending_count").GetInt64());
            // A success without a snapshot can't be shown, so it counts as an invalid reply.
            if (ok && snapshot is null) throw new InvalidDataException();
            return new LcptHostReply(ok, ok || reason.Length > 0 ? reason : "host_operation_failed", snapshot, ok && exit);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        { return new LcptHostReply(false, "host_invalid_response", null); }
    }

    private static string Text(JsonElement value, string name) =>
        value.GetProperty(name).GetString() ?? throw new InvalidDataException();
}
