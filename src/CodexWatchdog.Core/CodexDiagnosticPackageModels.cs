/*
 * Declares how a diagnostic package is exported as an artifact and how a verification request is
 * judged into a problem adjudication, plus the outcomes a diagnosis may report about itself.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public interface ICodexDiagnosticArtifactStore
{
    Task<CodexDiagnosticArtifact> ExportAsync(
        CodexDiagnosticPackage package,
        CancellationToken cancellationToken);
}

public interface ICodexDiagnosticVerifier
{
    Task<ProblemAdjudicationResult> VerifyAsync(
        CodexDiagnosticVerificationRequest request,
        CancellationToken cancellationToken);
}

public enum CodexReportedDiagnosticResult
{
    NoChangeRequired,
    ChangeReported,
    UnableToResolve,
    NeedsMoreEvidence,
    StoppedForConfirmation,
    Unknown,
}
