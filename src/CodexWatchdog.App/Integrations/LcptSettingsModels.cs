/*
 * Immutable records carry an account list, a selected conversation scope and a paged contact
 * catalog, each with a paused flag, plus an exception that keeps its message as Reason.
 */
using System;
using System.Collections.Generic;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptAccount(string CandidateId, string AccountId, string Label, bool Selected, string State, string WeChatId = "");
public sealed record LcptContact(string Id, string Label, string Kind, bool Available = true);
public sealed record LcptAccounts(bool Paused, long Revision, IReadOnlyList<LcptAccount> Accounts, bool HasSelectionFailures = false);
/// <summary>
/// SelectedItems defaults to null, unlike ConversationIds, so readers must handle both null and
/// empty.
/// </summary>
public sealed record LcptScope(bool Paused, string AccountId, long Revision, IReadOnlyList<string> ConversationIds, IReadOnlyList<LcptContact>? SelectedItems = null, bool CatalogAvailable = true);
/// <summary>
/// NextOffset defaults to null; nothing here ties it to HasMore.
/// </summary>
public sealed record LcptCatalog(bool Paused, string AccountId, IReadOnlyList<LcptContact> Items, IReadOnlyList<LcptContact> SelectedItems, int Total, bool HasMore, bool CatalogAvailable = true, int? NextOffset = null);
/// <summary>
/// Reason holds the same string passed to Exception as Message.
/// </summary>
public sealed class LcptSettingsException(string reason) : Exception(reason) { public string Reason { get; } = reason; }
