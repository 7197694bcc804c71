/*
 * Wraps one recorded action-history entry for display and lets the user undo it. The constructor
 * copies the entry's fields. It fills in a missing operation id and a missing rollback status. The
 * only mutable state is the rollback status, which feeds CanRollback, RollbackStatusText and the
 * command's enabled state. Rollback either deletes the generated file or copies backup files back,
 * records the outcome in that status, and then raises change notifications so bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed class TreatmentRecordViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds raw status keys such as UndoAvailable or RolledBack, not display text; Rollback
    /// overwrites it with RolledBack or RollbackFailed.
    /// </summary>
    private string _rollbackStatus;

    public TreatmentRecordViewModel(ActionHistoryEntry entry)
    {
        CreatedAt = entry.CreatedAt;
        // Entries without an id get a synthetic one: "legacy-", then CreatedAt as a 14-digit
        // year-to-second stamp, then the tool id. Two entries from the same tool in the same
        // second would share it.
        OperationId = string.IsNullOrWhiteSpace(entry.OperationId) ? $"legacy-{entry.CreatedAt:yyyyMMddHHmmss}-{entry.ToolId}" : entry.OperationId;
        ToolId = entry.ToolId;
        SafetyLevel = entry.SafetyLevel.ToString();
        Executed = entry.Executed;
        DryRun = entry.DryRun;
        OutputPath = entry.OutputPath;
        BackupPath = entry.BackupPath;
        UndoStrategy = entry.UndoStrategy;
        UndoTargetPath = entry.UndoTargetPath;
        ResultStatus = entry.ResultStatus;
        ResetPointStatus = entry.ResetPointStatus;
        ResetPointPath = entry.ResetPointPath;
        Reversible = entry.Reversible;
        // A stored status wins; otherwise DryRun is checked before Reversible, so a reversible dry
        // run still reads DryRunOnly.
        _rollbackStatus = string.IsNullOrWhiteSpace(entry.RollbackStatus) ? ResolveDefaultRollbackStatus(entry) : entry.RollbackStatus;
        // The command's CanExecute reads CanRollback, so it re-checks the disk each time it is
        // queried.
        RollbackCommand = new RelayCommand(Rollback, () => CanRollback);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DateTimeOffset CreatedAt { get; }

    public string CreatedAtText => CreatedAt.ToString("MM-dd HH:mm");

    public string OperationId { get; }

    public string ToolId { get; }

    public string SafetyLevel { get; }

    public bool Executed { get; }

    public bool DryRun { get; }

    public bool Reversible { get; }

    public string OutputPath { get; }

    public string BackupPath { get; }

    public string UndoStrategy { get; }

    public string UndoTargetPath { get; }

    public string ResultStatus { get; }

    public string ResetPointStatus { get; }

    public string ResetPointPath { get; }

    public ICommand RollbackCommand { get; }

    /// <summary>
    /// Undo is offered only for a reversible entry whose status is UndoAvailable, whose strategy is
    /// DeleteGeneratedFile with the target file still on disk, or RestoreBackupDirectory with the
    /// backup folder still on disk. The disk check runs on
    /// every read, so the value can change without any notification.
    /// </summary>
    public bool CanRollback =>
        Reversible &&
        string.Equals(_rollbackStatus, "UndoAvailable", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(UndoTargetPath) &&
        ((string.Equals(UndoStrategy, "DeleteGeneratedFile", StringComparison.OrdinalIgnoreCase) && File.Exists(UndoTargetPath)) ||
         (string.Equals(UndoStrategy, "RestoreBackupDirectory", StringComparison.OrdinalIgnoreCase) && Directory.Exists(UndoTargetPath)));

    public string RollbackStatusText
    {
        get
        {
            // Known keys map to fixed labels; a blank status shows the same label as
            // NotReversible, and any other key is shown as is.
            return _rollbackStatus switch
            {
                "UndoAvailable" => "可撤销",
                "RolledBack" => "已回滚",
                "DryRunOnly" => "仅预演",
                "AlreadyMissing" => "目标已不存在",
                "RollbackFailed" => "回滚失败",
                "NotReversible" => "不可撤销",
                _ => string.IsNullOrWhiteSpace(_rollbackStatus) ? "不可撤销" : _rollbackStatus
            };
        }
    }

    public string ResultStatusText
    {
        get
        {
            // Unmatched statuses fall back on flags, with Executed taking precedence over DryRun.
            return ResultStatus switch
            {
                "WaitingForRescan" => "等待复测",
                "NeedsConfirmation" => "需确认执行",
                _ => Executed ? "已执行" : DryRun ? "已预演" : "已记录"
            };
        }
    }

    public string UndoStrategyText
    {
        get
        {
            // RestoreBackupDirectory has no label here and falls through to its raw name.
            return UndoStrategy switch
            {
                "DeleteGeneratedFile" => "删除 LCwd 生成物",
                "NoChange" => "无状态变更",
                _ => string.IsNullOrWhiteSpace(UndoStrategy) ? "无可用撤销" : UndoStrategy
            };
        }
    }

    public string ResetPointStatusText
    {
        get
        {
            return ResetPointStatus switch
            {
                "Verified" => "复位点已验证",
                "NoChange" => "无状态变更",
                "Missing" => "复位点缺失",
                _ => string.IsNullOrWhiteSpace(ResetPointStatus) ? "未记录复位点" : ResetPointStatus
            };
        }
    }

    /// <summary>
    /// Shows the reset point path when present, else the backup path, which may also be empty.
    /// </summary>
    public string ResetPointDetailText => string.IsNullOrWhiteSpace(ResetPointPath) ? BackupPath : ResetPointPath;

    private void Rollback()
    {
        // Repeats the check because the target may have vanished since the button was last
        // enabled.
        if (!CanRollback)
        {
            return;
        }

        try
        {
            if (string.Equals(UndoStrategy, "RestoreBackupDirectory", StringComparison.OrdinalIgnoreCase))
            {
                RestoreBackupDirectory(UndoTargetPath, OutputPath);
            }
            else
            {
                // Any strategy other than RestoreBackupDirectory that passed CanRollback is
                // DeleteGeneratedFile.
                File.Delete(UndoTargetPath);
            }
            _rollbackStatus = "RolledBack";
        }
        catch (IOException)
        {
            // DirectoryNotFoundException from RestoreBackupDirectory derives from IOException, so
            // it lands here too.
            _rollbackStatus = "RollbackFailed";
        }
        catch (UnauthorizedAccessException)
        {
            _rollbackStatus = "RollbackFailed";
        }

        // Both names are raised because they derive from _rollbackStatus; after RolledBack,
        // CanRollback turns false.
        OnPropertyChanged(nameof(CanRollback));
        OnPropertyChanged(nameof(RollbackStatusText));
        (RollbackCommand as ICanRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Copies only the backup folder's top-level files, overwriting same-named files in the
    /// destination; subfolders are not copied.
    /// </summary>
    private static void RestoreBackupDirectory(string backupPath, string? outputPath)
    {
        if (!Directory.Exists(backupPath))
        {
            throw new DirectoryNotFoundException(backupPath);
        }

        // The destination is the folder that holds outputPath, e.g. C:\a\out.txt gives C:\a. If
        // there is none, the backup folder's parent is used.
        var destination = string.IsNullOrWhiteSpace(outputPath)
            ? null
            : Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(destination))
        {
            destination = Directory.GetParent(backupPath)?.FullName;
        }
        if (string.IsNullOrWhiteSpace(destination))
        {
            // This exception is neither an IOException nor an UnauthorizedAccessException, so
            // Rollback does not catch it.
            throw new InvalidOperationException("Rollback target directory is unknown.");
        }

        foreach (var backupFile in Directory.EnumerateFiles(backupPath))
        {
            var targetFile = Path.Combine(destination, Path.GetFileName(backupFile));
            File.Copy(backupFile, targetFile, true);
        }
    }

    private static string ResolveDefaultRollbackStatus(ActionHistoryEntry entry)
    {
        if (entry.DryRun)
        {
            return "DryRunOnly";
        }

        if (!entry.Reversible)
        {
            return "NotReversible";
        }

        return "UndoAvailable";
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
