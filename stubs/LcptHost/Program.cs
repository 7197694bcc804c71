/*
 * Stand-in for the LCpt host program, a separately installed product that LCwd drives but that
 * can't be had here. It is not the product: it keeps a small state file (accounts, scope,
 * catalog, archive, connections, ValleLia, owner tasks, works, peers) and answers LCwd's three
 * channels from that state and each request's fields:
 *   host-control --protocol 1   one JSON request on stdin, one reply on stdout (Control.cs)
 *   panel-bridge --protocol 1   long-lived JSONL bridge after a rendezvous handshake (Panel.cs)
 *   host-config                 one-shot host_config call, run through the installed python/python (Config.cs)
 * "install [--root DIR]" lays out an installation the way LCwd looks for one (Linux and macOS):
 * DIR/versions/0.2.8 with manifest.json, app/lcopilot/host_config.py, the launcher "lcpt" and
 * python/python (shell scripts that run this program), DIR/data/state.json, and
 * DIR/registration.json. DIR defaults to LocalApplicationData/GarveNia/LCpt.
 * Start: dotnet run --project stubs/LcptHost -- install
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LcptHost;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "install")
        {
            var root = Option(args, "--root", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveNia", "LCpt"));
            Console.WriteLine("LCpt stand-in registered at " + Installer.Install(root));
            return 0;
        }
        var data = Option(args, "--data", "");
        var mode = args.FirstOrDefault(a => a is "host-control" or "panel-bridge" or "host-config") ?? "";
        var protocol = Option(args, "--protocol", "1");
        switch (mode)
        {
            case "host-control":
                Console.Out.Write(Control.Run(data, protocol, Console.In.ReadToEnd()).ToJsonString());
                return 0;
            case "panel-bridge":
                await Panel.RunAsync(data, protocol, Console.OpenStandardInput(), Console.OpenStandardOutput());
                return 0;
            case "host-config":
                Console.Out.Write(Config.Run(data, Console.In.ReadToEnd()).ToJsonString());
                return 0;
            default:
                Console.Error.WriteLine("usage: LcptHost install [--root DIR] | --data DIR host-control|panel-bridge|host-config");
                return 2;
        }
    }

    private static string Option(string[] args, string name, string fallback)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }
}

/// <summary>A refused request: the host's reason code.</summary>
public sealed class Refusal(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;
}

/// <summary>
/// The state file, held under an exclusive lock while one request reads and changes it, so the
/// long-lived bridge and the one-shot control and config runs never interleave their writes.
/// </summary>
public sealed class Store : IDisposable
{
    private readonly FileStream _lock;
    private readonly string _path;
    public JsonObject State { get; }

    public Store(string data)
    {
        _path = Path.Combine(data, "state.json");
        for (var attempt = 0; ; attempt++)
        {
            try { _lock = new FileStream(Path.Combine(data, "state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
            catch (IOException) when (attempt < 200) { Thread.Sleep(25); }
        }
        State = JsonNode.Parse(File.ReadAllText(_path))!.AsObject();
    }

    public void Save() => File.WriteAllText(_path, State.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    public void Dispose() => _lock.Dispose();

    /// <summary>Runs one request against the state and saves what it changed.</summary>
    public static T With<T>(string data, Func<JsonObject, T> work)
    {
        using var store = new Store(data);
        var result = work(store.State);
        store.Save();
        return result;
    }
}

/// <summary>Small helpers shared by the three modes.</summary>
public static class Wire
{
    /// <summary>A stored number, whether it was parsed from the file or set during this request.</summary>
    public static long Long(JsonNode? value) => long.Parse(value!.ToJsonString());

    public static string Time(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    public static string Now() => Time(DateTimeOffset.UtcNow);
    public static string Later(int minutes) => Time(DateTimeOffset.UtcNow.AddMinutes(minutes));
    public static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>A fresh id from the state's counter, e.g. snap-42.</summary>
    public static string Id(JsonObject state, string prefix)
    {
        var next = Long(state["seq"]) + 1;
        state["seq"] = next;
        return $"{prefix}-{next}";
    }

    /// <summary>
    /// Payload keys arrive in PascalCase, camelCase or snake_case depending on the caller, so they
    /// are matched without case and underscores.
    /// </summary>
    public static JsonNode? Arg(JsonObject payload, string name)
    {
        static string Key(string k) => k.Replace("_", "").ToLowerInvariant();
        return payload.FirstOrDefault(p => Key(p.Key) == Key(name)).Value;
    }

    public static string? Text(JsonObject payload, string name) =>
        Arg(payload, name) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static string Need(JsonObject payload, string name) =>
        Text(payload, name) ?? throw new Refusal("invalid_host_panel_request");

    public static long Number(JsonObject payload, string name) =>
        Arg(payload, name) is JsonValue v && v.TryGetValue<long>(out var n) ? n : throw new Refusal("invalid_host_panel_request");

    public static bool Flag(JsonObject payload, string name) =>
        Arg(payload, name) is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
    public static IEnumerable<string> Strings(JsonNode? array) => array?.AsArray().Select(x => (string)x!) ?? [];
}
