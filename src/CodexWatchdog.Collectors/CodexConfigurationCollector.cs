/*
 * Reads the agent's config.toml and keeps only names, counts and flags: the default model and
 * provider, the approval and sandbox settings, the names of providers, MCP servers, profiles and
 * hooks, the trusted project count and the environment variables the config names. No value that
 * could be a secret (MCP arguments, environment values, keys, headers) is copied into evidence;
 * for an environment variable only whether it is set is read.
 */
using CodexWatchdog.Core;
using Tomlyn;
using Tomlyn.Model;

namespace CodexWatchdog.Collectors;

public sealed class CodexConfigurationCollector
{
    private readonly string _codexHomePath;

    public CodexConfigurationCollector(string codexHomePath)
    {
        _codexHomePath = codexHomePath;
    }

    public async Task<CollectorOutput<CodexConfigurationEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var exists = Directory.Exists(_codexHomePath);
        var configFile = new FileInfo(Path.Combine(_codexHomePath, "config.toml"));
        var warnings = new List<string>();
        var config = new TomlTable();
        if (exists && configFile.Exists)
        {
            try
            {
                config = TomlSerializer.Deserialize<TomlTable>(await File.ReadAllTextAsync(configFile.FullName, cancellationToken)) ?? config;
            }
            catch (TomlException)
            {
                // The parser's message can quote the text around the fault, so it is not kept.
                warnings.Add("config.toml: not valid TOML; settings were not read");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"config.toml: read failed ({exception.GetType().Name})");
            }
        }

        var providers = Table(config, "model_providers");
        var mcpServers = Table(config, "mcp_servers");
        var evidence = new CodexConfigurationEvidence(
            _codexHomePath,
            exists,
            exists && configFile.Exists,
            exists && configFile.Exists ? configFile.Length : 0,
            exists && configFile.Exists ? new DateTimeOffset(configFile.LastWriteTime) : null,
            Text(config, "model"),
            Text(config, "model_provider"),
            Text(config, "approval_policy"),
            Text(config, "sandbox_mode"),
            Table(config, "sandbox_workspace_write").TryGetValue("network_access", out var network) ? network as bool? : null,
            providers.Keys.ToArray(),
            mcpServers.Keys.ToArray(),
            mcpServers.Select(server => ToMcpStatus(server.Key, server.Value as TomlTable ?? new TomlTable())).ToArray(),
            Table(config, "profiles").Keys.ToArray(),
            Table(config, "hooks").Keys.ToArray(),
            Table(config, "projects").Values.Count(project =>
                project is TomlTable table && string.Equals(Text(table, "trust_level"), "trusted", StringComparison.OrdinalIgnoreCase)),
            ReadEnvironmentVariables(config, providers),
            warnings);
        var status = !exists ? CollectorStatus.Missing : warnings.Count > 0 ? CollectorStatus.Partial : CollectorStatus.Ok;
        return new CollectorOutput<CodexConfigurationEvidence>(
            new CollectorResult("codex.configuration", status, started, DateTimeOffset.Now, exists ? 1 : 0, warnings),
            evidence);
    }

    /// <summary>
    /// A server started by command, or reached by url, counts as having a command; only the file
    /// name of the command is kept.
    /// </summary>
    private static SafeMcpServerStatus ToMcpStatus(string name, TomlTable server)
    {
        var command = Text(server, "command");
        return new SafeMcpServerStatus(
            name,
            !string.IsNullOrWhiteSpace(command) || !string.IsNullOrWhiteSpace(Text(server, "url")),
            string.IsNullOrWhiteSpace(command) ? "" : Path.GetFileName(command.Trim()),
            server.TryGetValue("args", out var args) && args is TomlArray array ? array.Count : 0,
            Table(server, "env").Count > 0);
    }

    /// <summary>
    /// The variables a provider reads its key from (env_key) are set when the environment holds a
    /// non-blank value; the ones shell_environment_policy.set gives are set by the config itself.
    /// </summary>
    private static SafeEnvironmentVariableStatus[] ReadEnvironmentVariables(TomlTable config, TomlTable providers)
    {
        var providerKeys = providers.Values
            .OfType<TomlTable>()
            .Select(provider => Text(provider, "env_key"))
            .OfType<string>()
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => new SafeEnvironmentVariableStatus(name, !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))));
        var policyValues = Table(Table(config, "shell_environment_policy"), "set")
            .Select(entry => new SafeEnvironmentVariableStatus(entry.Key, !string.IsNullOrWhiteSpace(entry.Value?.ToString())));
        return providerKeys
            .Concat(policyValues)
            .DistinctBy(variable => variable.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private static TomlTable Table(TomlTable table, string key) =>
        table.TryGetValue(key, out var value) && value is TomlTable child ? child : new TomlTable();

    private static string? Text(TomlTable table, string key) =>
        table.TryGetValue(key, out var value) && value is string text ? text : null;
}
