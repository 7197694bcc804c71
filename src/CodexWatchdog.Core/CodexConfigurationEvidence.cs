/*
 * Immutable summary of an assistant home directory and its configuration, stored as a positional
 * record whose members all take part in value equality.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// The list members compare by reference in the generated equality, so copies with equal contents
/// in separate lists are unequal.
/// </summary>
public sealed record CodexConfigurationEvidence(
    string CodexHomePath,
    bool Exists,
    bool HasConfigFile,
    long ConfigFileBytes,
    DateTimeOffset? ConfigLastWriteTime,
    string? DefaultModel,
    string? DefaultModelProvider,
    string? ApprovalPolicy,
    string? SandboxMode,
    bool? SandboxWorkspaceWriteNetworkAccess,
    IReadOnlyList<string> ModelProviderNames,
    IReadOnlyList<string> McpServerNames,
    IReadOnlyList<SafeMcpServerStatus> McpServers,
    IReadOnlyList<string> ProfileNames,
    IReadOnlyList<string> HookNames,
    int TrustedProjectCount,
    IReadOnlyList<SafeEnvironmentVariableStatus> EnvironmentVariables,
    IReadOnlyList<string> Warnings);
