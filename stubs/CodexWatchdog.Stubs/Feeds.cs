/*
 * Stand-ins for LCwd's release servers, which can't be had here: the update feed, the
 * repair-method pack feed, the tool store and the feedback endpoint. Each manifest is computed on
 * every request from the data folder, with the real size and SHA-256 of each file and download
 * URLs that point back at this server:
 *   <data>/updates/release.json  {version, channel, release_notes, mandatory} edited by the operator;
 *   <data>/updates/<name>-<platform>.<kind>  the packages, one asset each;
 *   <data>/methods/pack.json {latest_version, summary} and one RepairMethodDefinition per other *.json;
 *   <data>/tools/<id>-<version>-<platform>.zip  packages, each holding a tool.json
 *     {name, channel, entry, health_check, description};
 *   <data>/feedback/  where each posted report is stored.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using static CodexWatchdog.Stubs.Http;

namespace CodexWatchdog.Stubs;

public static class Feeds
{
    /// <summary>An UpdateManifest (Core) with one asset per package file.</summary>
    public static void UpdateManifest(HttpListenerContext context, string data)
    {
        var folder = Path.Combine(data, "updates");
        var release = ReadJson(Path.Combine(folder, "release.json"));
        if (release is null)
        {
            Json(context, 404, new JsonObject { ["error"] = "no_release" });
            return;
        }

        var assets = new JsonArray();
        foreach (var path in PackageFiles(folder, "*").Where(path => Path.GetFileName(path) != "release.json"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var bytes = File.ReadAllBytes(path);
            assets.Add(new JsonObject
            {
                ["platform"] = name[(name.LastIndexOf('-') + 1)..],
                ["package_kind"] = Path.GetExtension(path).TrimStart('.'),
                ["url"] = $"{BaseUrl(context)}/updates/files/{Uri.EscapeDataString(Path.GetFileName(path))}",
                ["sha256"] = Sha256(bytes),
                ["size_bytes"] = bytes.LongLength,
            });
        }
        Json(context, 200, new JsonObject
        {
            ["product"] = "CodexWatchdog",
            ["channel"] = Str(release, "channel") is { Length: > 0 } channel ? channel : "stable",
            ["latest_version"] = Str(release, "version"),
            ["release_notes"] = Str(release, "release_notes"),
            ["mandatory"] = Bool(release, "mandatory"),
            ["assets"] = assets,
        });
    }

    /// <summary>A RepairMethodPackManifest, published when its newest file was written.</summary>
    public static void MethodPackManifest(HttpListenerContext context, string data)
    {
        var folder = Path.Combine(data, "methods");
        var pack = ReadJson(Path.Combine(folder, "pack.json"));
        if (pack is null)
        {
            Json(context, 404, new JsonObject { ["error"] = "no_method_pack" });
            return;
        }

        var files = PackageFiles(folder, "*.json");
        Json(context, 200, new JsonObject
        {
            ["latest_version"] = Str(pack, "latest_version"),
            ["published_at"] = files.Max(File.GetLastWriteTimeUtc).ToString("O"),
            ["summary"] = Str(pack, "summary"),
            ["methods"] = new JsonArray(files.Where(path => Path.GetFileName(path) != "pack.json")
                .Select(path => JsonNode.Parse(File.ReadAllText(path))).ToArray()),
        });
    }

    /// <summary>A ToolStoreManifest (Core) whose version is a digest of the packages it lists.</summary>
    public static void ToolManifest(HttpListenerContext context, string data)
    {
        var tools = new JsonArray();
        var hashes = new List<string>();
        foreach (var path in PackageFiles(Path.Combine(data, "tools"), "*.zip"))
        {
            var parts = Path.GetFileNameWithoutExtension(path).Split('-', 3);
            if (parts.Length < 3) continue;
            var bytes = File.ReadAllBytes(path);
            using var archive = new ZipArchive(new MemoryStream(bytes));
            using var reader = new StreamReader(archive.GetEntry("tool.json")?.Open() ?? Stream.Null);
            var info = reader.Peek() < 0 ? null : JsonNode.Parse(reader.ReadToEnd());
            hashes.Add(Sha256(bytes));
            tools.Add(new JsonObject
            {
                ["id"] = parts[0],
                ["name"] = Str(info, "name") is { Length: > 0 } name ? name : parts[0],
                ["version"] = parts[1],
                ["channel"] = Str(info, "channel") is { Length: > 0 } channel ? channel : "stable",
                ["platform"] = parts[2],
                ["pro_required"] = false,
                ["package_url"] = $"{BaseUrl(context)}/tools/packages/{Uri.EscapeDataString(Path.GetFileName(path))}",
                ["sha256"] = hashes[^1],
                ["entry"] = Str(info, "entry"),
                ["health_check"] = Str(info, "health_check"),
                ["description"] = Str(info, "description"),
                ["signature"] = "",
            });
        }
        Json(context, 200, new JsonObject
        {
            ["version"] = Sha256(System.Text.Encoding.ASCII.GetBytes(string.Join(",", hashes)))[..12],
            ["tools"] = tools,
        });
    }

    /// <summary>Stores one FeedbackReport as posted and answers with the id it is kept under.</summary>
    public static void StoreFeedback(HttpListenerContext context, string data, JsonObject report)
    {
        var reportId = Str(report, "report_id");
        var id = reportId.Length is > 0 and <= 64 && reportId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? reportId
            : Guid.NewGuid().ToString("N");
        var stored = Store(Path.Combine(data, "feedback"), id, report);
        Json(context, 200, new JsonObject { ["accepted"] = true, ["id"] = id, ["stored_as"] = stored });
    }

    private static string[] PackageFiles(string folder, string pattern)
        => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).Order(StringComparer.Ordinal).ToArray() : [];
}
