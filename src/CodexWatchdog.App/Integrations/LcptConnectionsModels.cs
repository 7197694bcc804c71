/*
 * Immutable records for the connections snapshot: one account, revision and pause flag, plus
 * owner, pad and peer sections, each with a state, identifiers and a next action.
 */
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

/// <summary>One view for all connection surfaces.</summary>
public sealed record LcptConnectionsView(string AccountId, long AccountsRevision, bool Paused, LcptOwnerConnection Owner, LcptPadConnection Pad, LcptPeerConnections Peers);
public sealed record LcptOwnerConnection(string State, IReadOnlyList<string> InstanceIds, string NextAction);
public sealed record LcptPadConnection(string State, string? DeviceId, IReadOnlyList<string> TargetIds, string NextAction);
public sealed record LcptPeerConnections(string State, IReadOnlyList<string> PeerIds, string NextAction);
