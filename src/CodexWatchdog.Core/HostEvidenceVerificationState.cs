using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// Conflict outranks Verified: one duplicate match blocks verification even if every other selector
/// matched.
/// </summary>
public enum HostEvidenceVerificationState
{
    /// <summary>No record matched the declared selectors.</summary>
    Unknown,

    /// <summary>Some primary selectors matched, but at least one did not.</summary>
    Partial,

    /// <summary>Every declared primary selector matched one and only one record per source.</summary>
    Verified,

    /// <summary>Any duplicate or contradictory primary selector prevents host verification.</summary>
    Conflict,
}
