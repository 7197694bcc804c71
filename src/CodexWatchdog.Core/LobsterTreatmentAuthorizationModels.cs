/*
 * Defines the outcome vocabularies for treatment authorization, target identity basis,
 * reservations and verification claims, plus the lease ILobsterTreatmentAuditStore requires to
 * release or complete a verification claim.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public enum LobsterAuthorizationDisposition
{
    Authorized,
    NeedsOwnerConfirmation,
    Stopped,
    Invalid,
}

public enum LobsterTargetIdentityBasis
{
    Missing,
    Inferred,
    DirectMetadata,
}

public enum LobsterAuthorizationReservationDisposition
{
    Reserved,
    Existing,
    Conflict,
    Unavailable,
}

public enum LobsterVerificationClaimDisposition
{
    Claimed,
    Busy,
    Terminal,
    Invalid,
    Unavailable,
}

public interface ILobsterVerificationExecutionLease : IDisposable
{
    string CorrelationKey { get; }

    bool IsHeld { get; }
}
