/*
 * Writes a reversible markdown package for one treatment round. The request is checked, a base
 * repair package is read and appended under a generated header, and the result is written through
 * a ReversibleFileActionExecutor that records the action in the history file. Create returns the
 * output path, its SHA-256 and the operation id, which Rollback takes to undo the write.
 * IsOwnedPackage later confirms a package by its location under the output root, its current hash
 * and a history entry for that operation that is still undoable.
 */
using System.Security.Cryptography;
using System.Text;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class TreatmentRoundPackageStore : ITreatmentRoundPackageStore
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes; a larger base file is refused before its text is read.
    /// </summary>
    private const int MaxBasePackageBytes = 1024 * 1024;
    private readonly string _outputRoot;
    private readonly string _actionHistoryPath;
    private readonly ReversibleFileActionExecutor _executor;

    public TreatmentRoundPackageStore(
        string outputRoot,
        string actionHistoryPath,
        string restoreRoot)
    {
        // Full paths let IsOwnedPackage compare the root prefix and the recorded output paths
        // directly.
        _outputRoot = Path.GetFullPath(outputRoot);
        _actionHistoryPath = Path.GetFullPath(actionHistoryPath);
        // The executor records to the same history file that IsOwnedPackage reads back, so
        // ownership checks only see packages written through this store's history.
        _executor = new ReversibleFileActionExecutor(actionHistoryPath, restoreRoot, null);
    }

    public TreatmentRoundPackageResult Create(TreatmentRoundPackageRequest request)
    {
        // An invalid request throws here, before the base file is opened.
        Validate(request);
        var basePath = Path.GetFullPath(request.BasePackagePath);
        if (!File.Exists(basePath))
            throw new FileNotFoundException("The base repair package does not exist.", basePath);
        if (new FileInfo(basePath).Length > MaxBasePackageBytes)
            throw new InvalidOperationException("The base repair package is too large for a treatment round.");
        var baseContent = File.ReadAllText(basePath);
        var content = BuildContent(request, baseContent);
        Directory.CreateDirectory(_outputRoot);
        // Both names derive only from RoundId: round R7 yields treatment-R7.md and operation
        // cwd-loop-R7, so a repeated round id targets the same file and operation id.
        var outputPath = Path.Combine(_outputRoot, "treatment-" + request.RoundId + ".md");
        var operationId = "cwd-loop-" + request.RoundId;
        var result = _executor.ExecuteWrite(new ReversibleFileActionRequest(
            operationId,
            "A_CWD_TREATMENT_ROUND_PACKAGE",
            outputPath,
            ToolActionDecision.Ready,
            ActionSafetyLevel.A3),
            content);
        // A write the executor did not perform is raised as an exception that carries its state,
        // not returned as a result.
        if (!result.Executed)
            throw new InvalidOperationException($"Treatment round package creation failed: {result.State}.");
        // The hash is taken from the file on disk after the write, as uppercase hex.
        return new TreatmentRoundPackageResult(outputPath, HashFile(outputPath), operationId, "UndoAvailable");
    }

    /// <summary>
    /// Only the RolledBack state counts as success; every other executor state is reported as
    /// RollbackFailed with the executor's message, and the message is blank on success.
    /// </summary>
    public TreatmentRoundArtifactRollbackResult Rollback(string operationId)
    {
        var result = _executor.Rollback(operationId);
        return new TreatmentRoundArtifactRollbackResult(
            operationId,
            result.State == ReversibleActionState.RolledBack,
            result.State == ReversibleActionState.RolledBack ? "RolledBack" : "RollbackFailed",
            result.State == ReversibleActionState.RolledBack ? "" : result.Message);
    }

    /// <summary>
    /// Returns false rather than throwing for malformed input; the hash must be exactly 64 hex
    /// digits, in either letter case.
    /// </summary>
    public bool IsOwnedPackage(string packagePath, string operationId, string packageSha256)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !CwdTreatmentBoxProtocol.IsValidCorrelationId(operationId) ||
            packageSha256.Length != 64 || !packageSha256.All(Uri.IsHexDigit))
            return false;
        var fullPath = Path.GetFullPath(packagePath);
        // The trailing separator keeps sibling folders out: with root C:\out, C:\out2\p.md fails
        // while C:\out\p.md passes. The file's current hash must also match, so a package edited
        // after the write is rejected.
        if (!fullPath.StartsWith($"{_outputRoot.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath) || !string.Equals(HashFile(fullPath), packageSha256, StringComparison.OrdinalIgnoreCase))
            return false;
        // int.MaxValue reads the whole history; an entry matches only if it executed, is
        // reversible, still shows UndoAvailable, and names the same path and hash.
        return ActionHistoryStore.ReadLatest(_actionHistoryPath, int.MaxValue).Any(entry =>
            string.Equals(entry.OperationId, operationId, StringComparison.Ordinal) && entry.Executed &&
            entry.Reversible && string.Equals(entry.RollbackStatus, "UndoAvailable", StringComparison.Ordinal) &&
            string.Equals(Path.GetFullPath(entry.OutputPath), fullPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.ResultHash, packageSha256, StringComparison.OrdinalIgnoreCase));
    }

    private static string BuildContent(
        TreatmentRoundPackageRequest request,
        string baseContent)
    {
        // Header fields come in a fixed order, and the base package is appended last under its own
        // heading.
        var builder = new StringBuilder();
        builder.AppendLine("# LCwd Bounded Treatment Round");
        builder.AppendLine();
        builder.AppendLine($"- Loop: {request.LoopId}");
        builder.AppendLine($"- Round: {request.RoundId}");
        // The attempt is shown out of a fixed 3, so attempt 2 renders as 2/3.
        builder.AppendLine($"- Attempt: {request.Attempt}/{3}");
        builder.AppendLine($"- Escalation: {request.EscalationLevel}");
        builder.AppendLine($"- Previous round: {BlankToNone(request.PreviousRoundId)}");
        builder.AppendLine($"- Previous outcome: {BlankToNone(request.PreviousOutcome)}");
        builder.AppendLine($"- Current findings: {JoinOrNone(request.FindingIds)}");
        builder.AppendLine($"- Recommended safe methods: {JoinOrNone(request.MethodIds)}");
        builder.AppendLine($"- Preliminary situations: {JoinOrNone(request.SituationIds)}");
        builder.AppendLine($"- Objective evidence ids: {JoinOrNone(request.EvidenceIds)}");
        builder.AppendLine($"- Prior typed actions: {JoinOrNone(request.PriorActionIds)}");
        builder.AppendLine("- Execution boundary: use only the listed A1/A2 methods; do not execute A3/A4/A5 or unlisted actions.");
        builder.AppendLine("- Reply boundary: return only cwd.box.v2 metadata for this exact round id.");
        builder.AppendLine();
        builder.AppendLine("## Base LCwd Repair Evidence");
        builder.AppendLine();
        // Trailing whitespace of the base is trimmed so the file ends with exactly one line break.
        builder.Append(baseContent.TrimEnd());
        builder.AppendLine();
        return builder.ToString();
    }

    private static void Validate(TreatmentRoundPackageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The built box request is discarded; the call serves only to put round id, findings,
        // methods and context through the protocol's own checks.
        CwdTreatmentBoxProtocol.CreateRequest(
            "CWd-20000101",
            request.RoundId,
            "treatment_request",
            request.FindingIds,
            request.MethodIds,
            new CwdTreatmentBoxContext(
                request.Attempt,
                request.EscalationLevel,
                request.PreviousRoundId,
                request.PreviousOutcome,
                request.PriorActionIds));
        // The loop id and base path are not part of that call, so they are checked here.
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(request.LoopId) ||
            string.IsNullOrWhiteSpace(request.BasePackagePath))
            throw new ArgumentException("Treatment round package request is invalid.", nameof(request));
    }

    /// <summary>
    /// Streams the file into SHA-256 rather than loading it whole, returning 64 uppercase hex
    /// characters.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string BlankToNone(string value) =>
        string.IsNullOrWhiteSpace(value) ? "none" : value;

    /// <summary>
    /// ToArray enumerates the sequence once; an empty sequence renders as none.
    /// </summary>
    private static string JoinOrNone(IEnumerable<string> values)
    {
        var items = values.ToArray();
        return items.Length == 0 ? "none" : string.Join(", ", items);
    }
}
