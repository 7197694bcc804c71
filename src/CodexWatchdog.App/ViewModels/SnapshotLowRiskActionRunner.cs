using System.Text;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class SnapshotLowRiskActionRunner : IUiActionRunner
{
    private const string LowRiskExportsOnlyMessage = "UI can only execute A1/A2 low-risk exports in this phase.";
    private readonly EvidenceSnapshot _snapshot;
    private readonly string _overallStatus;
    private readonly string _outputDirectory;
    private readonly IProcessSnapshotSource? _processSource;
    private readonly string _historyPath;
    private readonly string _bomTargetId;
    private readonly string? _snapshotHistoryPath;
    private readonly RepairMethodPackManifest _repairMethodPack;
    private readonly ReversibleFileActionExecutor _reversibleExecutor;

    public event Action<string>? RepairPackageWritten;
    public event Action<string>? ProjectPackWritten;

    public SnapshotLowRiskActionRunner(
        EvidenceSnapshot snapshot,
        string overallStatus,
        string outputDirectory,
        IProcessSnapshotSource? processSource = null,
        string? historyPath = null,
        string? bomTargetId = null,
        string? snapshotHistoryPath = null,
        RepairMethodPackManifest? repairMethodPack = null,
        string? restoreRoot = null,
        IReversibleActionFaultInjector? faultInjector = null)
    {
        _snapshot = snapshot;
        _overallStatus = overallStatus;
        _outputDirectory = string.IsNullOrWhiteSpace(outputDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexWatchdog", "actions")
            : outputDirectory;
        _processSource = processSource;
        _historyPath = string.IsNullOrWhiteSpace(historyPath)
            ? Path.Combine(_outputDirectory, "action-history.jsonl")
            : historyPath;
        _bomTargetId = string.IsNullOrWhiteSpace(bomTargetId)
            ? BomRepairTargetPolicy.BuildTargetId(DateOnly.FromDateTime(DateTime.Now))
            : bomTargetId;
        _snapshotHistoryPath = snapshotHistoryPath;
        _repairMethodPack = repairMethodPack ?? RepairMethodPackCatalog.BuildDefault(null, null);
        _reversibleExecutor = new ReversibleFileActionExecutor(
            _historyPath,
            string.IsNullOrWhiteSpace(restoreRoot) ? Path.Combine(_outputDirectory, "restore-points") : restoreRoot,
            faultInjector);
    }

    public UiActionRunResult Run(string toolId)
    {
        var item = ToolRequestGate.CreatePlan([
            new ToolRequest(toolId, "UI action run request.")
        ]).Items[0];

        if (string.Equals(toolId, "A_KILL_ORPHAN_APP_SERVER", StringComparison.OrdinalIgnoreCase))
        {
            return RunOrphanAppServerDryRun(item);
        }

        if (string.Equals(toolId, "A_REPAIR_SQLITE_THREAD_PROVIDER_INDEX", StringComparison.OrdinalIgnoreCase))
        {
            return RunSessionProviderIndexRepairDryRun(item);
        }

        if (item.SafetyLevel is not (ActionSafetyLevel.A1 or ActionSafetyLevel.A2) || !IsSupportedExport(toolId))
        {
            return new UiActionRunResult(false, LowRiskExportsOnlyMessage, "", "", false, "", "", "", "", "", "", "");
        }

        Directory.CreateDirectory(_outputDirectory);

        if (string.Equals(toolId, "A_EXPORT_REPAIR_PACKAGE", StringComparison.OrdinalIgnoreCase))
        {
            var outputPath = Path.Combine(_outputDirectory, $"repair-package-{_snapshot.SnapshotId}.md");
            var result = WriteGeneratedFile(item, "Repair package written", outputPath,
                RepairPackageWriter.WriteMarkdown(_snapshot, _overallStatus, _bomTargetId, _repairMethodPack));
            if (result.Executed)
            {
                RepairPackageWritten?.Invoke(outputPath);
            }

            return result;
        }

        if (string.Equals(toolId, "A_EXPORT_CONTINUATION_PACK", StringComparison.OrdinalIgnoreCase))
        {
            var outputPath = Path.Combine(_outputDirectory, $"continuation-{_snapshot.SnapshotId}.md");
            return WriteGeneratedFile(item, "Continuation pack written", outputPath,
                ContinuationPackWriter.WriteMarkdown(_snapshot, _overallStatus));
        }

        if (string.Equals(toolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase))
        {
            var outputPath = Path.Combine(_outputDirectory, $"project-pack-{_snapshot.SnapshotId}.md");
            var result = WriteGeneratedFile(item, "Low-token project pack written", outputPath,
                ProjectContextPackWriter.WriteMarkdown(ResolveDefaultProjectPath()));
            if (result.Executed)
            {
                ProjectPackWritten?.Invoke(outputPath);
            }

            return result;
        }

        var monitoringPeriod = ResolveMonitoringDataPeriod(toolId);
        if (monitoringPeriod is { } period)
        {
            var outputPath = Path.Combine(_outputDirectory, $"data-{FormatPeriod(period)}-{_snapshot.SnapshotId}.json");
            var summary = MonitoringDataExportBuilder.Build(
                ResolveSnapshotHistoryEntries(),
                period,
                DateTimeOffset.Now,
                MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone());
            return WriteGeneratedFile(item, $"{FormatPeriodLabel(period)} data written", outputPath,
                MonitoringDataExportWriter.WriteJson(summary));
        }

        var reportPath = Path.Combine(_outputDirectory, $"forensic-{_snapshot.SnapshotId}.md");
        return WriteGeneratedFile(item, "Report written", reportPath,
            MarkdownReportWriter.Write(_snapshot, _overallStatus));
    }

    public UiActionRunResult Rollback(string operationId)
    {
        var result = _reversibleExecutor.Rollback(operationId);
        return new UiActionRunResult(
            result.Executed,
            result.Message,
            result.TargetPath,
            result.OperationId,
            false,
            result.State == ReversibleActionState.RolledBack ? "RolledBack" : "RollbackFailed",
            "",
            UndoStrategy.NoChange,
            result.TargetPath,
            result.State.ToString(),
            "Used",
            result.RestorePointPath);
    }

    private UiActionRunResult RunOrphanAppServerDryRun(ToolActionPlanItem item)
    {
        if (item.SafetyLevel != ActionSafetyLevel.A4 || !item.DryRunRequired)
        {
            return new UiActionRunResult(false, LowRiskExportsOnlyMessage, "", "", false, "", "", "", "", "", "", "");
        }

        if (_processSource is null)
        {
            return new UiActionRunResult(false, "Dry-run process source is not configured.", "", "", false, "", "", "", "", "", "", "");
        }

        var plan = Task.Run(() => OrphanAppServerDryRunPlanner.PlanAsync(_processSource, CancellationToken.None)).GetAwaiter().GetResult();
        var candidateNoun = plan.CandidateCount == 1 ? "candidate" : "candidates";
        var message = $"Dry run found {plan.CandidateCount} orphan app-server {candidateNoun}. User confirmation is required before any kill action.";
        var result = BuildDryRunResult(item, "") with { Message = message };
        RecordHistory(item, result, dryRun: true);
        return result;
    }

    private UiActionRunResult RunSessionProviderIndexRepairDryRun(ToolActionPlanItem item)
    {
        if (item.SafetyLevel != ActionSafetyLevel.A4 || !item.DryRunRequired)
        {
            return new UiActionRunResult(false, LowRiskExportsOnlyMessage, "", "", false, "", "", "", "", "", "", "");
        }

        Directory.CreateDirectory(_outputDirectory);
        var outputPath = Path.Combine(_outputDirectory, $"session-provider-index-repair-plan-{_snapshot.SnapshotId}.md");
        File.WriteAllText(outputPath, WriteSessionProviderIndexRepairPlan(_snapshot));
        var result = BuildDryRunResult(item, outputPath) with { Message = "Session provider index repair dry-run written" };
        RecordHistory(item, result, dryRun: true);
        return result;
    }

    private static string WriteSessionProviderIndexRepairPlan(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.SessionResume;
        var text = new StringBuilder();
        text.AppendLine("# Session Provider Index Repair Dry Run");
        text.AppendLine();
        text.AppendLine("No repair was executed. This plan is for owner review before any SQLite write.");
        text.AppendLine();
        text.AppendLine("## Evidence");
        if (evidence is null)
        {
            text.AppendLine("- Session resume evidence is unavailable.");
        }
        else
        {
            text.AppendLine($"- Codex home exists: {evidence.Exists}");
            text.AppendLine($"- SQLite state database exists: {evidence.HasStateDatabase}");
            text.AppendLine($"- SQLite thread count: {evidence.SqliteThreadCount:N0}");
            text.AppendLine($"- SQLite providers: {FormatProviderCounts(evidence.SqliteProviderCounts)}");
            text.AppendLine($"- JSONL meta providers: {FormatProviderCounts(evidence.JsonlProviderCounts)}");
        }
        text.AppendLine();
        text.AppendLine("## Safe Repair Contract");
        text.AppendLine("- Back up state_5.sqlite before any write.");
        text.AppendLine("- Repair only threads.model_provider rows proven to reference a missing provider.");
        text.AppendLine("- Do not edit JSONL conversation body.");
        text.AppendLine("- Do not touch JSONL mtimes.");
        text.AppendLine("- Verify with provider counts and app-server thread/list/read, then restart ChatGPT Desktop.");
        return text.ToString();
    }

    private static string FormatProviderCounts(IReadOnlyList<ProviderIndexCount> providers)
    {
        return providers.Count == 0
            ? "none"
            : string.Join(", ", providers.Select(provider => $"{provider.Provider}={provider.ThreadCount:N0}"));
    }

    private UiActionRunResult WriteGeneratedFile(ToolActionPlanItem item, string message, string outputPath, string content)
    {
        var operationId = BuildOperationId(item);
        var nativeResult = _reversibleExecutor.ExecuteWrite(new ReversibleFileActionRequest(
            operationId,
            item.ToolId,
            outputPath,
            item.Decision,
            item.SafetyLevel), content);
        var latestEntry = ActionHistoryStore.ReadLatest(_historyPath, 1).FirstOrDefault();
        return new UiActionRunResult(
            nativeResult.Executed,
            nativeResult.Executed ? message : nativeResult.Message,
            outputPath,
            operationId,
            nativeResult.State == ReversibleActionState.Succeeded,
            latestEntry?.RollbackStatus ?? ReversibleRollbackStatus.Unavailable,
            latestEntry?.BackupPath ?? "",
            latestEntry?.UndoStrategy ?? UndoStrategy.NoChange,
            outputPath,
            latestEntry?.ResultStatus ?? nativeResult.State.ToString(),
            latestEntry?.ResetPointStatus ?? ResetPointStatus.Missing,
            nativeResult.RestorePointPath);
    }

    private static UiActionRunResult BuildDryRunResult(ToolActionPlanItem item, string outputPath)
    {
        return new UiActionRunResult(
            false,
            "Dry run written",
            outputPath,
            BuildOperationId(item),
            false,
            "DryRunOnly",
            "",
            UndoStrategy.NoChange,
            "",
            ReversibleActionResultStatus.NeedsConfirmation,
            "NoChange",
            "");
    }

    private static string BuildOperationId(ToolActionPlanItem item)
    {
        var toolId = item.ToolId.ToLowerInvariant().Replace('_', '-');
        return $"op-{DateTimeOffset.Now:yyyyMMddHHmmssfff}-{toolId}";
    }

    private void RecordHistory(ToolActionPlanItem item, UiActionRunResult result, bool dryRun)
    {
        ActionHistoryStore.Append(_historyPath, new ActionHistoryEntry(
            DateTimeOffset.Now,
            "ui-action",
            item.ToolId,
            item.Decision,
            item.SafetyLevel,
            result.Executed,
            dryRun,
            result.OutputPath,
            result.OperationId,
            result.Reversible,
            result.RollbackStatus,
            result.BackupPath,
            result.UndoStrategy,
            result.UndoTargetPath,
            result.ResultStatus,
            result.ResetPointStatus,
            result.ResetPointPath));
    }

    private IReadOnlyList<SnapshotHistoryEntry> ResolveSnapshotHistoryEntries()
    {
        return string.IsNullOrWhiteSpace(_snapshotHistoryPath)
            ? [SnapshotHistoryEntry.FromSnapshot(_snapshot, _overallStatus, _bomTargetId)]
            : SnapshotHistoryStore.ReadAll(_snapshotHistoryPath);
    }

    /// <summary>The export ids Run writes a file for; the forensic report is its last branch.</summary>
    private static bool IsSupportedExport(string toolId)
        => ResolveMonitoringDataPeriod(toolId) is not null
            || new[] { "A_EXPORT_REPAIR_PACKAGE", "A_EXPORT_CONTINUATION_PACK", "A_BUILD_BIG_PROJECT_CONTEXT_PACK", "A_EXPORT_FORENSIC_REPORT" }
                .Contains(toolId, StringComparer.OrdinalIgnoreCase);

    private static MonitoringDataPeriod? ResolveMonitoringDataPeriod(string toolId)
    {
        if (string.Equals(toolId, "A_EXPORT_DAILY_DATA", StringComparison.OrdinalIgnoreCase))
        {
            return MonitoringDataPeriod.Day;
        }

        if (string.Equals(toolId, "A_EXPORT_WEEKLY_DATA", StringComparison.OrdinalIgnoreCase))
        {
            return MonitoringDataPeriod.Week;
        }

        if (string.Equals(toolId, "A_EXPORT_MONTHLY_DATA", StringComparison.OrdinalIgnoreCase))
        {
            return MonitoringDataPeriod.Month;
        }

        return null;
    }

    private static string FormatPeriod(MonitoringDataPeriod period)
    {
        return period.ToString().ToLowerInvariant();
    }

    private static string FormatPeriodLabel(MonitoringDataPeriod period)
    {
        return period switch
        {
            MonitoringDataPeriod.Day => "Daily",
            MonitoringDataPeriod.Week => "Weekly",
            MonitoringDataPeriod.Month => "Monthly",
            _ => "Monitoring"
        };
    }

    private static string ResolveDefaultProjectPath()
    {
        var current = new DirectoryInfo(Environment.CurrentDirectory);
        while (current is not null)
        {
            if (current.EnumerateFiles("*.slnx").Any() ||
                current.EnumerateFiles("*.sln").Any() ||
                Directory.Exists(Path.Combine(current.FullName, "src")))
            {
                return current.FullName;
            }

            current = current.Parent;
        }

        return Environment.CurrentDirectory;
    }
}
