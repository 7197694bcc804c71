// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LcptHost;

/// <summary>
/// Lays out the stand-in installation and registers it; an existing state file is kept, so a
/// reinstall only renews the launcher scripts and the rendezvous key.
/// </summary>
public static class Installer
{
    public const string Version = "0.2.8";

    public static string Install(string root)
    {
        root = Path.GetFullPath(root);
        var version = Path.Combine(root, "versions", Version);
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(Path.Combine(version, "app", "lcopilot"));
        Directory.CreateDirectory(Path.Combine(version, "python"));
        Directory.CreateDirectory(data);

        var module = Path.Combine(version, "app", "lcopilot", "host_config.py");
        File.WriteAllText(module, "# LCpt stand-in: host_config is answered by stubs/LcptHost through python/python.\n");
        var manifest = new JsonObject
        {
            ["product"] = "LCopilot",
            ["version"] = Version,
            ["host_config"] = new JsonObject { ["protocol_version"] = 1, ["entry"] = "app/lcopilot/host_config.py" },
            ["files"] = new JsonObject
            {
                ["app/lcopilot/host_config.py"] = new JsonObject
                {
                    ["size"] = new FileInfo(module).Length,
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(module))),
                },
            },
        };
        File.WriteAllText(Path.Combine(version, "manifest.json"), manifest.ToJsonString());

        var command = string.Join(' ', HostCommand().Select(Quote)) + " --data " + Quote(data);
        var launcher = Path.Combine(version, "lcpt");
        Script(launcher, $"exec {command} \"$@\"");
        // The python stand-in ignores the interpreter flags (-I -B -m lcopilot.host_config).
        Script(Path.Combine(version, "python", "python"), $"exec {command} host-config");

        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var statePath = Path.Combine(data, "state.json");
        var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : Seed();
        state["rendezvous_key"] = key;
        File.WriteAllText(statePath, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        var registration = Path.Combine(root, "registration.json");
        File.WriteAllText(registration, new JsonObject
        {
            ["launcher_path"] = launcher,
            ["install_dir"] = version,
            ["rendezvous_key"] = key,
        }.ToJsonString());
        return registration;
    }

    /// <summary>
    /// This program's own apphost when it has one beside its dll, else "dotnet LcptHost.dll".
    /// </summary>
    private static string[] HostCommand()
    {
        var dll = typeof(Installer).Assembly.Location;
        var apphost = Path.ChangeExtension(dll, null);
        return File.Exists(apphost) ? [apphost] : ["dotnet", dll];
    }

    private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    private static void Script(string path, string line)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// The first state: two selected Weixin accounts (Alice with FileHelper, Pad and one peer set
    /// up, Bob with nothing connected) and one located account not yet chosen.
    /// </summary>
    private static JsonObject Seed()
    {
        static JsonObject Account(string candidate, string? id, string name, string wechat, bool selected, string state) => new()
        {
            ["candidate_id"] = candidate, ["account_id"] = id, ["display_name"] = name,
            ["wechat_id"] = wechat, ["selected"] = selected, ["state"] = state,
        };
        return new JsonObject
        {
            ["seq"] = 100,
            ["instance_id"] = "lcpt-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)),
            ["installation_id"] = "install-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)),
            ["running"] = false,
            ["paused"] = false,
            ["session"] = 1,
            ["last_capture_at"] = null,
            ["interval"] = 300,
            ["capture_revision"] = 1,
            ["accounts_revision"] = 1,
            ["accounts"] = new JsonArray(
                Account("cand-alice", "wxid_alice", "Alice", "alice_lc", true, "ready"),
                Account("cand-bob", "wxid_bob", "Bob", "bob_lc", true, "ready"),
                Account("cand-carol", null, "Carol", "", false, "located")),
            ["catalog_size"] = 230,
            ["scopes"] = new JsonObject
            {
                ["wxid_alice"] = new JsonObject { ["revision"] = 1, ["ids"] = Wire.Strings(["c-001", "c-002", "c-007"]) },
                ["wxid_bob"] = new JsonObject { ["revision"] = 1, ["ids"] = Wire.Strings(["c-003"]) },
            },
            ["view_authorized"] = new JsonObject(),
            ["recovery"] = new JsonObject(),
            ["connections"] = new JsonObject
            {
                ["wxid_alice"] = new JsonObject
                {
                    ["owner"] = Wire.Strings(["fh-alice"]),
                    ["device"] = "pad-1",
                    ["targets"] = new JsonArray(new JsonObject { ["target_id"] = "tgt-c-001", ["conversation_id"] = "c-001" }),
                    ["peers"] = Wire.Strings(["peer-atlas"]),
                },
            },
            ["owner_producers"] = new JsonArray(new JsonObject
            {
                ["candidate_id"] = "fh-cand-1", ["instance_id"] = "fh-desk", ["browser"] = "edge",
                ["logged_in"] = true, ["account_association"] = "confirmation_required",
            }),
            ["pads"] = new JsonArray(new JsonObject
            {
                ["candidate_id"] = "pad-cand-1", ["device_id"] = "pad-2", ["device_label"] = "Pad 2",
                ["state"] = "device_ready", ["account_association"] = "native_verified",
            }),
            ["confirmations"] = new JsonObject(),
            ["vallelia"] = new JsonObject
            {
                ["revision"] = 1, ["state"] = "connected", ["model_id"] = "vallelia-chat-1", ["key"] = "vl-stand-in-key-0001",
                ["checked_at"] = null, ["key_checked_at"] = null, ["diagnostics_enabled"] = false,
                ["models"] = Wire.Strings(["vallelia-chat-1", "vallelia-chat-2"]),
            },
            ["owner_inbox"] = 45,
            ["owner_tasks"] = new JsonObject(),
            ["works"] = new JsonObject(),
            ["peers"] = new JsonObject(),
        };
    }
}
