/*
 * Immutable records hold discovered owner and pad candidates, per-account discovery results that
 * group them, and a connection summary; candidates build their own display labels.
 */
using System.Collections.Generic;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptOwnerCandidate(
    string CandidateId,
    string InstanceId,
    string Browser,
    bool LoggedIn,
    string AccountAssociation)
{
    /// <summary>
    /// Joins the fields with dots; only the exact string native_verified gets the verified wording,
    /// while any other value, including null, gets the manual-check wording.
    /// </summary>
    public string Label => $"{InstanceId} · {Browser} · {(LoggedIn ? "已登录" : "未登录")} · {(AccountAssociation == "native_verified" ? "原生账号证明" : "需人工核对账号")}";
}

public sealed record LcptPadCandidate(
    string CandidateId,
    string DeviceLabel,
    string State,
    string AccountAssociation)
{
    /// <summary>
    /// Uses the same association rule as the owner label but has no login part.
    /// </summary>
    public string Label => $"{DeviceLabel} · {State} · {(AccountAssociation == "native_verified" ? "原生账号证明" : "需人工核对账号")}";
}

public sealed record LcptOwnerDiscovery(
    string AccountId,
    long AccountsRevision,
    string State,
    string ReasonCode,
    IReadOnlyList<LcptOwnerCandidate> Items);

public sealed record LcptPadDiscovery(
    string AccountId,
    long AccountsRevision,
    string State,
    string ReasonCode,
    IReadOnlyList<LcptPadCandidate> Items);

public sealed record LcptConnectionSummary(
    string Kind,
    string Identity,
    IReadOnlyList<string> Permissions,
    bool RequiresResume,
    string AccountAssociation);
