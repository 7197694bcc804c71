/*
 * Moves a diagnostic artifact over a channel in three calls: resolve a target id, dispatch the
 * artifact with its box request, then receive for that target and request. Dispatch also carries
 * whether the user started it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public interface ICodexDiagnosticChannel
{
    Task<CodexDiagnosticRouteResolution> ResolveTargetAsync(string targetId, CancellationToken cancellationToken);

    Task<CodexDiagnosticDispatchResult> DispatchAsync(
        CodexDiagnosticRouteTarget target,
        CodexDiagnosticArtifact artifact,
        CwdDiagnosticBoxRequest request,
        bool userInitiated,
        CancellationToken cancellationToken);

    Task<CodexDiagnosticReceiveResult> ReceiveAsync(
        CodexDiagnosticRouteTarget target,
        CwdDiagnosticBoxRequest request,
        CancellationToken cancellationToken);
}
