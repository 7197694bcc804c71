/*
 * Bundles a claim disposition with the claim, its terminal record and the execution lease returned
 * alongside them.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffVerificationClaimResult(
    LobsterHandoffVerificationClaimDisposition Disposition,
    LobsterHandoffVerificationClaim Claim,
    LobsterHandoffVerificationTerminal Terminal,
    ILobsterHandoffVerificationExecutionLease ExecutionLease);
