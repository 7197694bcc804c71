/*
 * Writes text to a target file only after a series of gates pass, snapshots the file's prior state
 * into a per-operation restore directory first, and appends every outcome (blocked, dry run,
 * success or failure) to an action history file. ExecuteWrite checks, in order, active-task
 * confirmation, gate authorization, an expected hash and whether restore metadata already exists
 * for the operation id, and each refusal records a "Blocked" entry. When the gates pass, it
 * creates a restore point, writes through a temporary file, re-hashes the result and restores on
 * I/O failure. Rollback later reloads that metadata and requires a matching "UndoAvailable"
 * history entry before restoring. It then appends an entry linked to the original by
 * parentOperationId.
 */
using CodexWatchdog.Core;
using System.Text.Json;

namespace CodexWatchdog.Storage;

public sealed class ReversibleFileActionExecutor
{
    /// <summary>
    /// The history file is appended to on every path and read back in Rollback to find the entry
    /// that authorizes an undo.
    /// </summary>
    private readonly string _historyPath;
    /// <summary>
    /// Resolved with Path.GetFullPath at each use, so a relative root resolves against the current
    /// directory at call time.
    /// </summary>
    private readonly string _restoreRoot;
    /// <summary>
    /// Optional hook invoked after the write but before verification; an IOException or
    /// UnauthorizedAccessException it throws takes the automatic-restore path.
    /// </summary>
    private readonly IReversibleActionFaultInjector? _faultInjector;

    public ReversibleFileActionExecutor(
        string historyPath,
        string restoreRoot,
        IReversibleActionFaultInjector? faultInjector = null)
    {
        _historyPath = historyPath;
        _restoreRoot = restoreRoot;
        _faultInjector = faultInjector;
    }

    /// <summary>
    /// Returns ActiveTaskConfirmationRequired, PreconditionsFailed, Succeeded, FailedRestored or
    /// FailedUnrestored, and writes exactly one history entry on each of these paths.
    /// </summary>
    public ReversibleFileActionResult ExecuteWrite(ReversibleFileActionRequest request, string content)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(content);

        var targetPath = Path.GetFullPath(request.TargetPath);
        // Empty when the target is absent. A non-blank ExpectedTargetSha256 then never matches,
        // and AppendHistory records the undo kind as deleting the generated file.
        var existingHash = File.Exists(targetPath) ? HashFile(targetPath) : "";
        var activeTaskStatus = !request.ActiveTaskDetected
            ? "NotDetected"
            : request.ActiveTaskConfirmed ? "Confirmed" : "ConfirmationRequired";
        // Checked before the action gate, so a detected but unconfirmed task blocks even a Ready
        // decision; the precondition is still logged as "Passed" because only the task status
        // failed.
        if (request.ActiveTaskDetected && !request.ActiveTaskConfirmed)
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "Unavailable",
                resultStatus: "Blocked",
                resetPointStatus: "NotCreated",
                resetPointPath: "",
                preconditionStatus: "Passed",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(
                request,
                executed: false,
                ReversibleActionState.ActiveTaskConfirmationRequired,
                targetPath,
                "",
                "Active task confirmation is required before mutation.");
        }

        // Either a Ready decision or explicit user confirmation is enough to continue.
        if (request.Decision != ToolActionDecision.Ready && !request.UserConfirmed)
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "Unavailable",
                resultStatus: "Blocked",
                resetPointStatus: "NotCreated",
                resetPointPath: "",
                preconditionStatus: "ConfirmationRequired",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(request, false, ReversibleActionState.PreconditionsFailed, targetPath, "", "The action gate has not authorized mutation.");
        }

        // A blank expected hash skips the check; the comparison ignores case because HashFile
        // produces uppercase hex.
        if (!string.IsNullOrWhiteSpace(request.ExpectedTargetSha256) &&
            !string.Equals(request.ExpectedTargetSha256, existingHash, StringComparison.OrdinalIgnoreCase))
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "Unavailable",
                resultStatus: "Blocked",
                resetPointStatus: "NotCreated",
                resetPointPath: "",
                preconditionStatus: "HashMismatch",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(request, false, ReversibleActionState.PreconditionsFailed, targetPath, "", "The target changed after planning.");
        }

        var metadataPath = ResolveMetadataPath(request.OperationId);
        // Refusing a reused id leaves the first restore point untouched; the entry points at the
        // existing metadata with status "Preserved".
        if (File.Exists(metadataPath))
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "Unavailable",
                resultStatus: "Blocked",
                resetPointStatus: "Preserved",
                resetPointPath: metadataPath,
                preconditionStatus: "OperationIdExists",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(
                request,
                executed: false,
                ReversibleActionState.PreconditionsFailed,
                targetPath,
                metadataPath,
                "The operation id already has an immutable restore point.");
        }

        // A dry run that passes every gate is recorded without a restore point or any write.
        if (request.DryRun)
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "DryRunOnly",
                resultStatus: "Succeeded",
                resetPointStatus: "NotCreated",
                resetPointPath: "",
                preconditionStatus: "Passed",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(request, false, ReversibleActionState.Succeeded, targetPath, "", "Dry run passed every gate; no changes were written.");
        }

        // Declared outside the try so the second catch can still restore from it.
        RestorePoint restorePoint;
        string resultHash;
        try
        {
            // The snapshot is taken before any write, so a failure here returns with the target
            // unchanged.
            restorePoint = CreateRestorePoint(request, targetPath, existingHash);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: "Unavailable",
                resultStatus: "Failed",
                resetPointStatus: "Failed",
                resetPointPath: "",
                preconditionStatus: "Passed",
                activeTaskStatus,
                verificationStatus: "NotRun",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: "");
            return Result(request, false, ReversibleActionState.PreconditionsFailed, targetPath, "", exception.Message);
        }

        // Reset so that a failure before hashing records an empty result hash.
        resultHash = "";
        try
        {
            WriteAtomically(targetPath, content);
            _faultInjector?.AfterMutation(targetPath);
            resultHash = HashFile(targetPath);
            // File.WriteAllText writes UTF-8 without a byte-order mark by default, so an unaltered
            // file hashes the same as these bytes.
            var expected = HashBytes(System.Text.Encoding.UTF8.GetBytes(content));
            if (!string.Equals(resultHash, expected, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown so that a hash mismatch takes the same restore-and-report path as a
                // failed write.
                throw new IOException("Post-action verification failed.");
            }

            AppendHistory(
                request,
                targetPath,
                executed: true,
                reversible: true,
                rollbackStatus: "UndoAvailable",
                resultStatus: "Succeeded",
                resetPointStatus: "Verified",
                resetPointPath: restorePoint.MetadataPath,
                preconditionStatus: "Passed",
                activeTaskStatus,
                verificationStatus: "Verified",
                rollbackVerificationStatus: "NotRun",
                originalHash: existingHash,
                resultHash: resultHash);
            return Result(request, true, ReversibleActionState.Succeeded, targetPath, restorePoint.MetadataPath, "Action completed and verified.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The restore outcome selects both the recorded rollback status and the FailedRestored
            // or FailedUnrestored state.
            var restored = Restore(restorePoint);
            AppendHistory(
                request,
                targetPath,
                executed: false,
                reversible: false,
                rollbackStatus: restored ? "AutoRestored" : "RollbackFailed",
                resultStatus: "Failed",
                resetPointStatus: "Verified",
                resetPointPath: restorePoint.MetadataPath,
                preconditionStatus: "Passed",
                activeTaskStatus,
                verificationStatus: "Failed",
                rollbackVerificationStatus: restored ? "Verified" : "Failed",
                originalHash: existingHash,
                resultHash: resultHash);
            return Result(
                request,
                executed: false,
                restored ? ReversibleActionState.FailedRestored : ReversibleActionState.FailedUnrestored,
                targetPath,
                restorePoint.MetadataPath,
                exception.Message);
        }
    }

    /// <summary>
    /// Undoes a verified write by its operation id; a successful undo is recorded under a new id,
    /// so the original entry stays as written.
    /// </summary>
    public ReversibleFileActionResult Rollback(string operationId)
    {
        var metadataPath = ResolveMetadataPath(operationId);
        if (!File.Exists(metadataPath))
        {
            return new ReversibleFileActionResult(operationId, false, ReversibleActionState.RollbackFailed, "", metadataPath, "Restore point was not found.");
        }

        var restorePoint = ReadRestorePoint(metadataPath);
        // Scans all history entries; among the entries this class writes, only a verified write
        // has Reversible true with "UndoAvailable", so blocked, dry-run and failed operations
        // cannot be rolled back.
        var latest = ActionHistoryStore.ReadLatest(_historyPath, int.MaxValue)
            .FirstOrDefault(entry =>
                string.Equals(entry.OperationId, operationId, StringComparison.Ordinal) &&
                entry.Reversible &&
                string.Equals(entry.RollbackStatus, "UndoAvailable", StringComparison.Ordinal) &&
                string.Equals(Path.GetFullPath(entry.UndoTargetPath), restorePoint.TargetPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFullPath(entry.ResetPointPath), metadataPath, StringComparison.OrdinalIgnoreCase));
        // Either check failing returns before the target is touched, and no history entry is
        // written.
        if (latest is null || !IsRestorePointSelfConsistent(restorePoint, metadataPath))
        {
            return new ReversibleFileActionResult(operationId, false, ReversibleActionState.RollbackFailed, restorePoint.TargetPath, metadataPath, "Restore point does not match the immutable action record.");
        }

        var restored = Restore(restorePoint);
        // For example, id "op 1" rolled back becomes "rollback-<UTC timestamp to
        // milliseconds>-op_1".
        var rollbackOperationId = $"rollback-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{SafeId(operationId)}";
        // The request is built with a Ready decision, and the tool and safety level come from the
        // stored restore point.
        var request = new ReversibleFileActionRequest(
            rollbackOperationId,
            restorePoint.ToolId,
            restorePoint.TargetPath,
            ToolActionDecision.Ready,
            restorePoint.SafetyLevel);
        // The result hash reflects the file as it is after the restore, or empty when the file was
        // removed.
        AppendHistory(
            request,
            restorePoint.TargetPath,
            executed: restored,
            reversible: false,
            rollbackStatus: restored ? "RolledBack" : "RollbackFailed",
            resultStatus: restored ? "RolledBack" : "RollbackFailed",
            resetPointStatus: "Used",
            resetPointPath: restorePoint.MetadataPath,
            preconditionStatus: "Passed",
            activeTaskStatus: "NotDetected",
            verificationStatus: "NotRun",
            rollbackVerificationStatus: restored ? "Verified" : "Failed",
            originalHash: restorePoint.OriginalSha256,
            resultHash: File.Exists(restorePoint.TargetPath) ? HashFile(restorePoint.TargetPath) : "",
            parentOperationId: operationId);
        return new ReversibleFileActionResult(
            rollbackOperationId,
            restored,
            restored ? ReversibleActionState.RolledBack : ReversibleActionState.RollbackFailed,
            restorePoint.TargetPath,
            restorePoint.MetadataPath,
            restored ? "Rollback completed and verified." : "Rollback verification failed.");
    }

    /// <summary>
    /// Lays out &lt;restoreRoot&gt;/&lt;SafeId(operationId)&gt;/original.bin and
    /// restore-point.json; ResolveMetadataPath must produce the same metadata path.
    /// </summary>
    private RestorePoint CreateRestorePoint(ReversibleFileActionRequest request, string targetPath, string originalHash)
    {
        var root = Path.GetFullPath(_restoreRoot);
        var directory = Path.Combine(root, SafeId(request.OperationId));
        Directory.CreateDirectory(directory);

        var backupPath = Path.Combine(directory, "original.bin");
        var targetExisted = File.Exists(targetPath);
        if (targetExisted)
        {
            // A backup is only made when there was something to restore; for a new file the
            // restore point only records that it did not exist.
            File.Copy(targetPath, backupPath, overwrite: true);
        }

        var metadataPath = Path.Combine(directory, "restore-point.json");
        var point = new RestorePoint(
            request.OperationId,
            request.ToolId,
            request.SafetyLevel,
            targetPath,
            targetExisted,
            targetExisted ? backupPath : "",
            originalHash,
            metadataPath);
        // Metadata is written after the copy, so if the copy throws no metadata exists and the
        // same id is not refused as "OperationIdExists" on a retry.
        File.WriteAllText(metadataPath, JsonSerializer.Serialize(point, WatchdogJson.Options));
        return point;
    }

    /// <summary>
    /// Returns true only when the target verifiably matches its pre-write state, and returns false
    /// on I/O or access errors instead of throwing.
    /// </summary>
    private bool Restore(RestorePoint restorePoint)
    {
        try
        {
            if (restorePoint.TargetExisted)
            {
                if (!File.Exists(restorePoint.BackupPath))
                {
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(restorePoint.TargetPath)!);
                File.Copy(restorePoint.BackupPath, restorePoint.TargetPath, overwrite: true);
                // Success is judged by comparing the copied file's hash with the hash recorded
                // before the write.
                return string.Equals(HashFile(restorePoint.TargetPath), restorePoint.OriginalSha256, StringComparison.OrdinalIgnoreCase);
            }

            // The target did not exist before, so undoing means removing whatever is there now.
            if (File.Exists(restorePoint.TargetPath))
            {
                File.Delete(restorePoint.TargetPath);
            }
            return !File.Exists(restorePoint.TargetPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps one outcome into an ActionHistoryEntry; both the undo target and the target are set to
    /// targetPath, and resetPointPath fills two fields.
    /// </summary>
    private void AppendHistory(
        ReversibleFileActionRequest request,
        string targetPath,
        bool executed,
        bool reversible,
        string rollbackStatus,
        string resultStatus,
        string resetPointStatus,
        string resetPointPath,
        string preconditionStatus,
        string activeTaskStatus,
        string verificationStatus,
        string rollbackVerificationStatus,
        string originalHash,
        string resultHash,
        string parentOperationId = "")
    {
        ActionHistoryStore.Append(
            _historyPath,
            new ActionHistoryEntry(
                DateTimeOffset.Now,
                "reversible-file-action",
                request.ToolId,
                request.Decision,
                request.SafetyLevel,
                executed,
                request.DryRun,
                targetPath,
                request.OperationId,
                reversible,
                rollbackStatus,
                resetPointPath,
                originalHash.Length > 0 ? "RestoreBackup" : "DeleteGeneratedFile",
                targetPath,
                resultStatus,
                resetPointStatus,
                resetPointPath,
                preconditionStatus,
                activeTaskStatus,
                verificationStatus,
                rollbackVerificationStatus,
                originalHash,
                resultHash,
                parentOperationId));
    }

    /// <summary>
    /// Rebuilds the path from the operation id alone, which lets Rollback and the reuse gate find
    /// metadata without the history.
    /// </summary>
    private string ResolveMetadataPath(string operationId)
    {
        return Path.Combine(Path.GetFullPath(_restoreRoot), SafeId(operationId), "restore-point.json");
    }

    private static RestorePoint ReadRestorePoint(string metadataPath)
    {
        // A JSON null becomes an IOException; Rollback does not catch it, so the exception reaches
        // its caller.
        return JsonSerializer.Deserialize<RestorePoint>(File.ReadAllText(metadataPath), WatchdogJson.Options)
               ?? throw new IOException("Restore point metadata is invalid.");
    }

    /// <summary>
    /// Writes to a sibling temporary file and then moves it over the target, so the target's full
    /// content is replaced in a single move.
    /// </summary>
    private static void WriteAtomically(string targetPath, string content)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // For example, "notes.txt" becomes "notes.txt.cwd-<32 hex digits>.tmp" in the same
        // directory.
        var temporaryPath = targetPath + $".cwd-{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, content);
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        finally
        {
            // The temporary file still exists here only if the write or the move failed, so it is
            // removed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, so callers compare hashes ignoring case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static string HashBytes(byte[] bytes)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Replaces every character outside ASCII letters, digits, '-' and '_' with '_'. For example,
    /// "op 1/a" becomes "op_1_a", and "a.b" and "a_b" share one directory.
    /// </summary>
    private static string SafeId(string value)
    {
        var safe = new string(value.Select(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());
        // A non-empty input always yields at least one character that is not whitespace, so only
        // an empty id falls back to "operation".
        return string.IsNullOrWhiteSpace(safe) ? "operation" : safe;
    }

    /// <summary>
    /// Requires the stored metadata path to be the file actually read. It also requires a backup to
    /// be absent for a new file, or to lie inside the operation's own directory.
    /// </summary>
    private static bool IsRestorePointSelfConsistent(RestorePoint restorePoint, string metadataPath)
    {
        if (!string.Equals(Path.GetFullPath(restorePoint.MetadataPath), Path.GetFullPath(metadataPath), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!restorePoint.TargetExisted) return string.IsNullOrEmpty(restorePoint.BackupPath);

        // The separator is appended so that, for example, root/op10/original.bin does not pass as
        // lying inside root/op1.
        var operationRoot = Path.GetDirectoryName(Path.GetFullPath(metadataPath)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(restorePoint.BackupPath).StartsWith(operationRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static ReversibleFileActionResult Result(
        ReversibleFileActionRequest request,
        bool executed,
        ReversibleActionState state,
        string targetPath,
        string restorePointPath,
        string message)
    {
        return new ReversibleFileActionResult(request.OperationId, executed, state, targetPath, restorePointPath, message);
    }

    /// <summary>
    /// Serialized as restore-point.json; TargetExisted decides whether Restore copies BackupPath
    /// back or deletes the target.
    /// </summary>
    private sealed record RestorePoint(
        string OperationId,
        string ToolId,
        ActionSafetyLevel SafetyLevel,
        string TargetPath,
        bool TargetExisted,
        string BackupPath,
        string OriginalSha256,
        string MetadataPath);
}
