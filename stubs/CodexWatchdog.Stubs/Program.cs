/*
 * Stand-in HTTP server for the outside services LCwd talks to and that can't be had here: the
 * BomLight relay (BomLightRelay.cs), the update, repair-method pack and tool store feeds and the
 * feedback endpoint (Feeds.cs), and the Vallelia voice gateway (VoiceGateway.cs). It listens on
 * http://127.0.0.1:<port>/ only, and every answer is computed from the request and the data
 * folder. Start: dotnet run --project stubs/CodexWatchdog.Stubs -- --port 8765 --data stubs/data
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CodexWatchdog.Stubs;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var port = int.Parse(Option(args, "--port", "8765"));
        var data = Path.GetFullPath(Option(args, "--data", "stubs/data"));
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"LCwd stand-in services on http://127.0.0.1:{port}/ with data {data}");
        while (true)
        {
            var context = await listener.GetContextAsync();
            try
            {
                Route(context, data);
            }
            catch (Exception ex)
            {
                Http.Json(context, 500, new JsonObject { ["error"] = ex.Message });
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {context.Response.StatusCode}");
        }
    }

    private static void Route(HttpListenerContext context, string data)
    {
        var path = context.Request.Url!.AbsolutePath;
        switch (context.Request.HttpMethod, path)
        {
            case ("GET", "/api/health"): BomLightRelay.Health(context, data); break;
            case ("GET", "/api/services/codex/targets"): BomLightRelay.Targets(context, data); break;
            case ("POST", "/api/services/codex/send"): WithJsonObject(context, body => BomLightRelay.Send(context, data, body)); break;
            case ("POST", "/api/services/codex/receive"): WithJsonObject(context, body => BomLightRelay.Receive(context, data, body)); break;
            case ("GET", "/updates/manifest.json"): Feeds.UpdateManifest(context, data); break;
            case ("GET", "/methods/manifest.json"): Feeds.MethodPackManifest(context, data); break;
            case ("GET", "/tools/manifest.json"): Feeds.ToolManifest(context, data); break;
            case ("POST", "/api/feedback"): WithJsonObject(context, body => Feeds.StoreFeedback(context, data, body)); break;
            case ("GET", "/v1/models"): VoiceGateway.Models(context, data); break;
            case ("POST", "/v1/audio/transcriptions"): VoiceGateway.Transcribe(context, data); break;
            case ("POST", "/v1/chat/completions"): VoiceGateway.Complete(context, data); break;
            case ("GET", _) when path.StartsWith("/updates/files/", StringComparison.Ordinal):
                Http.ServeFile(context, Path.Combine(data, "updates"), path["/updates/files/".Length..]); break;
            case ("GET", _) when path.StartsWith("/tools/packages/", StringComparison.Ordinal):
                Http.ServeFile(context, Path.Combine(data, "tools"), path["/tools/packages/".Length..]); break;
            default: Http.Json(context, 404, new JsonObject { ["error"] = "no_such_route", ["path"] = path }); break;
        }
    }

    /// <summary>Parses the request body as one JSON object; anything else gets 400.</summary>
    private static void WithJsonObject(HttpListenerContext context, Action<JsonObject> handle)
    {
        JsonNode? body;
        try
        {
            body = JsonNode.Parse(Http.ReadBody(context));
        }
        catch (JsonException)
        {
            body = null;
        }
        if (body is JsonObject json) handle(json);
        else Http.Json(context, 400, new JsonObject { ["decision"] = "rejected", ["reason"] = "body_not_json_object" });
    }

    private static string Option(string[] args, string name, string fallback)
    {
        var index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
    }
}

/// <summary>Small response and JSON helpers shared by the stand-ins.</summary>
public static class Http
{
    /// <summary>Non-ASCII text, such as a Chinese transcript, is written as is.</summary>
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static byte[] ReadBody(HttpListenerContext context)
    {
        using var buffer = new MemoryStream();
        context.Request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static void Json(HttpListenerContext context, int status, JsonNode body)
        => Bytes(context, status, Encoding.UTF8.GetBytes(body.ToJsonString(Plain)), "application/json; charset=utf-8");

    public static void Bytes(HttpListenerContext context, int status, byte[] bytes, string contentType)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public static void Empty(HttpListenerContext context, int status)
    {
        context.Response.StatusCode = status;
        context.Response.Close();
    }

    /// <summary>Serves one file that sits directly in the folder; other names get 404.</summary>
    public static void ServeFile(HttpListenerContext context, string folder, string escapedName)
    {
        var name = Uri.UnescapeDataString(escapedName);
        var path = Path.Combine(folder, name);
        if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(path))
        {
            Json(context, 404, new JsonObject { ["error"] = "no_such_file", ["name"] = name });
            return;
        }
        Bytes(context, 200, File.ReadAllBytes(path), "application/octet-stream");
    }

    /// <summary>The scheme and authority the client used, for URLs that point back here.</summary>
    public static string BaseUrl(HttpListenerContext context) => context.Request.Url!.GetLeftPart(UriPartial.Authority);

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Str(JsonNode? node, string name)
        => node is JsonObject json && json[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    public static bool Bool(JsonNode? node, string name)
        => node is JsonObject json && json[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    public static int Int(JsonNode? node, string name)
        => node is JsonObject json && json[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    public static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());

    /// <summary>Reads a JSON file of the data folder, or null when it is absent.</summary>
    public static JsonNode? ReadJson(string path) => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;

    /// <summary>Writes one JSON file per stored request, named by time so names sort in arrival order.</summary>
    public static string Store(string folder, string suffix, JsonNode body)
    {
        Directory.CreateDirectory(folder);
        var name = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmssfffffff}-{suffix}.json";
        File.WriteAllText(Path.Combine(folder, name), body.ToJsonString(new JsonSerializerOptions(Plain) { WriteIndented = true }));
        return name;
    }
}
