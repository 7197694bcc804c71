/*
 * Immutable value record: an acceptance flag plus a reason code.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record LobsterHandoffTransportSendResult(bool Accepted, string ReasonCode);
