/*
 * Declares four immutable records that pair identifiers with display labels and compare by value.
 */
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed record LcptConnectionOption(string Value, string Label);
public sealed record LcptConnectionAccount(string AccountId, string Label, string WeChatId);
public sealed record LcptConnectionConversation(string Id, string Label);
/// <summary>
/// OwnerInstanceId is the only member among these records declared nullable.
/// </summary>
public sealed record LcptPadTaskContext(string? OwnerInstanceId, string Label);
