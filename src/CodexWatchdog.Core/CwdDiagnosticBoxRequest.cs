/*
 * A diagnostic request message. Protocol, box and message type default to fixed values, IDs and
 * hash to empty strings, and evidence to an empty list. MetadataOnly is true unless a caller
 * clears it.
 */
namespace CodexWatchdog.Core;

public sealed record CwdDiagnosticBoxRequest
{
    public string ProtocolVersion { get; init; } = CwdDiagnosticBoxLayout.BoxProtocolVersion;

    public string BoxId { get; init; } = CwdDiagnosticBoxLayout.BoxId;

    public string MessageType { get; init; } = "diagnostic_request";

    public string PackageProtocolVersion { get; init; } = "cwd.diagnostic.package.v2";

    public string PackageId { get; init; } = "";

    public string PackageSha256 { get; init; } = "";

    public string TargetId { get; init; } = "";

    public string ProblemId { get; init; } = "";

    public string RuleVersion { get; init; } = "";

    public int Attempt { get; init; }

    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();

    public bool MetadataOnly { get; init; } = true;
}
