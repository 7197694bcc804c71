/*
 * Reads and changes account selection and conversation scope settings through a Python module of a
 * local installation. Each public method builds a payload and calls CallAsync. CallAsync uses the
 * injected request delegate when one is given and otherwise InvokeAsync, then runs
 * LcptSettingsProtocol.Validate on the result. InvokeAsync checks the installation manifest and
 * the hash of the host_config script before starting Python with the request JSON. The private
 * parsers turn the result into account, scope and catalog records, and they map malformed data to
 * LcptSettingsException host_invalid_response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptSettingsClient : ILcptSettingsClient
{
    /// <summary>
    /// Both delegates are optional: a null discover falls back to
    /// LcptInstallationDiscovery.ReadRegistration, and a null request sends calls through the
    /// installed Python module.
    /// </summary>
    private readonly Func<LcptRegistration?>? discover;
    private readonly Func<string, object, CancellationToken, Task<JsonElement>>? request;
    public LcptSettingsClient(Func<LcptRegistration?>? discover = null,
        Func<string, object, CancellationToken, Task<JsonElement>>? request = null)
    { this.discover = discover; this.request = request; }

    public async Task<LcptAccounts> ReadAccountsAsync(CancellationToken ct) =>
        Accounts(await CallAsync("accounts.read", new { }, ct));

    /// <summary>
    /// expectedRevision is sent as expected_accounts_revision for the host to compare with its
    /// current accounts list.
    /// </summary>
    public async Task<LcptAccounts> SelectAccountsAsync(string[] candidateIds,
        long expectedRevision, CancellationToken ct) =>
        Accounts(await CallAsync("accounts.select",
            new { candidate_ids = candidateIds, expected_accounts_revision = expectedRevision }, ct));

    public async Task<LcptScope> ReadScopeAsync(string accountId, CancellationToken ct) =>
        Scope(await CallAsync("scope.read", new { account_id = accountId }, ct));

    public async Task<LcptScope> SaveScopeAsync(string accountId, string[] ids,
        long expectedRevision, CancellationToken ct)
    {
        JsonElement v = await CallAsync("scope.save",
            new { account_id = accountId, conversation_ids_in_order = ids,
                expected_scope_revision = expectedRevision }, ct);
        return Parse(() => {
            // A save counts only when the host reports saved true and read_verification
            // deferred_until_resume; any other combination is treated as an invalid response.
            if (!v.GetProperty("saved").GetBoolean() ||
                v.GetProperty("read_verification").GetString() != "deferred_until_resume")
                throw new InvalidDataException();
            return Scope(v);
        });
    }

    public async Task<LcptCatalog> SearchAsync(string accountId, string query,
        string kind, int offset, string[] selectedIds, CancellationToken ct)
    {
        JsonElement v = await CallAsync("catalog.search", new {
            account_id = accountId, query, kind, offset,
            selected_conversation_ids = (string[]?)null
        }, ct);
        // items are capped at 100 rows and selected_items at 256; a null next_offset becomes a
        // null page offset.
        return Parse(() => new LcptCatalog(v.GetProperty("paused").GetBoolean(), Str(v, "account_id"),
            Rows(v.GetProperty("items"), 100), Rows(v.GetProperty("selected_items"), 256),
            0,
            v.GetProperty("has_more").GetBoolean(),
            v.GetProperty("catalog_available").GetBoolean(),
            v.GetProperty("next_offset").ValueKind == JsonValueKind.Null ? null
                : v.GetProperty("next_offset").GetInt32()));
    }

    private async Task<JsonElement> CallAsync(string operation, object payload, CancellationToken ct)
    {
        try {
            var response = await (request is null ? InvokeAsync(operation, payload, ct)
                : request(operation, payload, ct));
            LcptSettingsProtocol.Validate(operation, response);
            return response;
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            throw new LcptSettingsException("host_timeout");
        } catch (Exception exception) when (exception is IOException or InvalidDataException
          or UnauthorizedAccessException or JsonException or InvalidOperationException
          or KeyNotFoundException or FormatException or OverflowException
          or System.Security.SecurityException or System.ComponentModel.Win32Exception
          or ArgumentException) {
            throw new LcptSettingsException("host_invalid_response");
        }
    }

    private async Task<JsonElement> InvokeAsync(string operation, object payload,
        CancellationToken ct)
    {
        // A null registration ends the call with host_install_required before any file is read.
        var registration = (discover ?? LcptInstallationDiscovery.ReadRegistration)() ??
            throw new LcptSettingsException("host_install_required");
        var installation = LcptInstallationDiscovery.Validate(registration);
        using (JsonDocument manifest = JsonDocument.Parse(
            File.ReadAllBytes(Path.Combine(installation.Root, "manifest.json")))) {
            // The manifest must declare host_config protocol version 1 with the expected entry
            // script; otherwise the call fails with host_config_upgrade_required.
            if (!manifest.RootElement.TryGetProperty("host_config", out JsonElement config) ||
                config.GetProperty("protocol_version").GetInt32() != 1 ||
                config.GetProperty("entry").GetString() != "app/lcopilot/host_config.py")
                throw new LcptSettingsException("host_config_upgrade_required");
            JsonElement files = manifest.RootElement.GetProperty("files");
            JsonElement expected = files.GetProperty(
                "app/lcopilot/host_config.py");
            string path = Path.Combine(installation.Root, "app", "lcopilot", "host_config.py");
            var file = new FileInfo(path);
            // Before the script runs, its size must be between 1 byte and 1 MiB and equal the
            // manifest size, and it must not be a reparse point. Its SHA-256 must also match the
            // manifest hash in either letter case, since Convert.ToHexString yields uppercase.
            if (file.Length is <= 0 or > 1_048_576L || file.Length != expected.GetProperty("size").GetInt64() ||
                (file.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException();
            using var input = File.OpenRead(path);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input));
            if (!hash.Equals(expected.GetProperty("sha256").GetString(),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
        }
        string requestJson = JsonSerializer.Serialize(new {
            schema = "lcpt.host.config.v1", operation, payload });
        // Requests over 65536 bytes of UTF-8 are refused before a process is started.
        if (Encoding.UTF8.GetByteCount(requestJson) > 65536)
            throw new LcptSettingsException("invalid_host_config_request");
        var start = LcptBridgeProcess.StartInfo(installation.Python, installation.Root);
        // Python runs in isolated mode (-I), without writing bytecode (-B), and loads
        // lcopilot.host_config as a module.
        foreach (string arg in new[] {"-I", "-B", "-m", "lcopilot.host_config"}) start.ArgumentList.Add(arg);
        var result = await LcptBridgeProcess.RunAsync(start, requestJson, TimeSpan.FromSeconds(150), ct,
            1_048_576);
        using var outer = JsonDocument.Parse(result.Stdout);
        JsonElement v = outer.RootElement;
        bool ok = v.GetProperty("ok").GetBoolean();
        // Success replies must hold exactly schema, ok and result, and failures exactly schema, ok
        // and reason; this field check runs before the schema name is compared.
        LcptSettingsProtocol.Exact(v, ok ? new[] {"schema", "ok", "result"}
            : new[] {"schema", "ok", "reason"});
        if (v.GetProperty("schema").GetString() != "lcpt.host.config.v1") throw new InvalidDataException();
        if (!ok) {
            string reason = v.GetProperty("reason").GetString()!;
            // Only the listed host reasons reach the caller unchanged; any other reason string
            // becomes host_config_unavailable.
            throw new LcptSettingsException(new[] {"stale_configuration", "stale_account_revision",
                "host_config_pause_required", "account_binding_changed", "host_upgrade_required",
                "host_config_busy", "source_configuration_busy", "scope_limit",
                "conversation_not_in_catalog", "account_not_selected", "configuration_required",
                "directory_not_ready"}.Contains(reason) ? reason : "host_config_unavailable");
        } else if (result.ExitCode != 0) throw new InvalidDataException();
        JsonElement value = v.GetProperty("result");
        // Every successful result must carry a non-negative capture_revision, whatever the
        // operation.
        Number(value, "capture_revision");
        // Clone keeps the result usable after the outer JsonDocument is disposed when the method
        // returns.
        return value.Clone();
    }

    private static LcptAccounts Accounts(JsonElement v) => Parse(() => {
        JsonElement items = v.GetProperty("accounts");
        // At most 32 accounts are accepted. account_id may be null and state is limited to 80
        // characters. The failures flag is true only when a non-empty failures array is present.
        if (items.GetArrayLength() > 32) throw new InvalidDataException();
        return new LcptAccounts(v.GetProperty("paused").GetBoolean(), Number(v, "accounts_revision"),
            items.EnumerateArray().Select(x => new LcptAccount(
                Str(x, "candidate_id"), x.GetProperty("account_id").ValueKind == JsonValueKind.Null
                    ? null : Str(x, "account_id"), LcptSettingsProtocol.Display(x.GetProperty("display_name")),
                x.GetProperty("selected").GetBoolean(), Str(x, "state", 80), Str(x, "wechat_id")))
            .ToArray(), v.TryGetProperty("failures", out var failures) && failures.GetArrayLength() > 0);
    });

    private static LcptScope Scope(JsonElement v) => Parse(() => {
        JsonElement ids = v.GetProperty("conversation_ids");
        // At most 256 ids, each a non-null string of 1 to 256 characters, with no duplicates under
        // the default ordinal string comparison.
        if (ids.GetArrayLength() > 256) throw new InvalidDataException();
        string[] values = ids.EnumerateArray().Select(x => x.GetString() ?? throw new InvalidDataException()).ToArray();
        if (values.Any(x => x is not { Length: > 0 and <= 256 }) ||
            values.Distinct().Count() != values.Length) throw new InvalidDataException();
        return new LcptScope(v.GetProperty("paused").GetBoolean(), Str(v, "account_id"),
            Number(v, "scope_revision"), values, Rows(v.GetProperty("selected_items"), 256),
            v.GetProperty("catalog_available").GetBoolean());
    });

    private static LcptContact[] Rows(JsonElement value, int maximum)
    {
        if (value.GetArrayLength() > maximum)
            throw new InvalidDataException();
        // kind is limited to 20 characters, while conversation_id uses the 256-character default
        // of Str.
        return value.EnumerateArray().Select(x => new LcptContact(
            Str(x, "conversation_id"), LcptSettingsProtocol.Display(x.GetProperty("display_name")),
            Str(x, "kind", 20), x.GetProperty("available").GetBoolean())).ToArray();
    }

    private static string Str(JsonElement v, string name, int limit = 256) {
        var s = v.GetProperty(name).GetString();
        // Rejects null, text longer than limit, and any control character such as a newline or
        // tab.
        if (s is null || s.Length > limit || s.Any(char.IsControl)) throw new InvalidDataException();
        return s;
    }

    private static long Number(JsonElement v, string name) {
        long value = v.GetProperty(name).GetInt64();
        // Negative values are rejected; GetInt64 itself rejects fractions and values out of range.
        if (value < 0) throw new InvalidDataException();
        return value;
    }

    private static T Parse<T>(Func<T> parse)
    {
        // The listed parsing exceptions become host_invalid_response, so callers see one error
        // kind for a malformed result.
        try { return parse(); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
          or KeyNotFoundException or FormatException or OverflowException or InvalidDataException) {
            throw new LcptSettingsException("host_invalid_response");
        }
    }
}
