/*
 * Pairs a reservation disposition with the handoff audit record it concerns.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffReservationResult(
    LobsterHandoffReservationDisposition Disposition,
    LobsterHandoffAuditRecord Record);
