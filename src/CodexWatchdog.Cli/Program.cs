/*
 * Command-line front end for the watchdog. Invoke compares the first argument, and for settings
 * the second as well, against a fixed chain of command names. Each match runs an inline block or a
 * Run* method, and anything unmatched gets a usage line and exit code 10. Most commands follow one
 * path: read options with ReadOption, take default config, history, queue and session paths from a
 * resolved platform profile, load or rewrite the config record through ConfigStore, optionally run
 * a health check through RunCheck, then print a JSON object serialized with WatchdogJson.Options
 * or a short text line. Exit codes mean the same across commands: 0 for success, 1 to 3 for WARN,
 * DEGRADED and CRITICAL health, 4 for failed or unreachable work or an unknown status, and 10 for
 * refused, missing or invalid input. Every async library call is waited on with
 * GetAwaiter().GetResult(), so each command runs to completion on the calling thread.
 */
using System.Text.Json;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Collectors;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;

namespace CodexWatchdog.Cli;

public static partial class Program
{
    /// <summary>
    /// Hands the process console writers to Invoke and returns its exit code unchanged. Code that
    /// calls Invoke directly with its own writers gets the same behaviour and can read the printed
    /// text back.
    /// </summary>
    public static int Main(string[] args)
    {
        return Invoke(args, Console.Out, Console.Error);
    }

    /// <summary>
    /// Returns the exit code for one command line. Command names are matched in order by exact,
    /// case-sensitive comparison of args[0], and for settings also args[1], so "Check" falls
    /// through to the usage text. Options after the command are matched case-insensitively by
    /// ReadOption and HasFlag, so "--JSON" still selects JSON output.
    /// </summary>
    public static int Invoke(string[] args, TextWriter output, TextWriter error)
    {
        // "--version" acts as a command only when it is the sole argument. With anything else on
        // the line it stays an ordinary option, which update-ignore and release-manifest read
        // through ReadOption.
        if (args.Length == 1 && args[0] == "--version")
        {
            output.WriteLine($"LCwd {ProductInfo.Version}");
            return 0;
        }

        // Resolved once, before any command is chosen, and passed to the commands that need
        // default paths or a platform key. When "--platform" is absent or unrecognised, the
        // resolver probes the running machine. Several Run* helpers resolve the profile again from
        // the same args instead of taking this value.
        var platformProfile = ResolvePlatformProfile(args);
        if (args.Length >= 1 && args[0] == "version-info")
        {
            return RunVersionInfo(args, output);
        }

        // The repair chat switch. "--enabled" must parse as a boolean, true or false in any case.
        // The empty fallback makes an absent option fail with exit 10 before the config is read.
        if (args.Length >= 2 && args[0] == "settings" && args[1] == "bom-repair-chat")
        {
            if (!bool.TryParse(ReadOption(args, "--enabled", ""), out var enabled))
            {
                error.WriteLine("Missing required option: --enabled true|false");
                return 10;
            }

            var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
            var config = ConfigStore.LoadOrCreate(configPath);
            // Config sections are records, replaced with "with" copies rather than changed in
            // place. Enabled and RepairChatEnabled both take the one flag, so turning chat on also
            // enables the integration, and turning it off disables both.
            config = config with
            {
                BomLight = config.BomLight with
                {
                    Enabled = enabled,
                    RepairChatEnabled = enabled
                }
            };
            ConfigStore.Save(configPath, config);
            var bomLightResult = new
            {
                configPath,
                bomLight = config.BomLight
            };
            // The response echoes the path that was saved and the new BomLight section, so a
            // caller can confirm what is now on disk.
            output.WriteLine(JsonSerializer.Serialize(bomLightResult, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 2 && args[0] == "settings" && args[1] == "updates")
        {
            if (!bool.TryParse(ReadOption(args, "--enabled", ""), out var enabled))
            {
                error.WriteLine("Missing required option: --enabled true|false");
                return 10;
            }

            var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
            var config = ConfigStore.LoadOrCreate(configPath);
            // Feed and channel keep their saved values unless "--feed" or "--channel" is given.
            // Whatever follows those options replaces the stored value as is.
            var feedUrl = ReadOption(args, "--feed", config.Update.FeedUrl);
            var channel = ReadOption(args, "--channel", config.Update.Channel);
            // An absent "--check-interval-hours" keeps the saved interval. A non-number, or a
            // number of zero or less, is refused with exit 10: both "abc" and "0" fail, "6"
            // passes.
            if (!TryReadIntOption(args, "--check-interval-hours", config.Update.CheckIntervalHours, out var checkIntervalHours) || checkIntervalHours <= 0)
            {
                error.WriteLine("Invalid option: --check-interval-hours must be a positive integer");
                return 10;
            }

            // Only the four named update fields are replaced. IgnoredVersions and every other
            // member of the update record carry over from the loaded config through the "with"
            // copy.
            config = config with
            {
                Update = config.Update with
                {
                    Enabled = enabled,
                    FeedUrl = feedUrl,
                    Channel = channel,
                    CheckIntervalHours = checkIntervalHours
                }
            };
            ConfigStore.Save(configPath, config);
            var updateResult = new
            {
                configPath,
                update = config.Update
            };
            output.WriteLine(JsonSerializer.Serialize(updateResult, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 2 && args[0] == "settings" && args[1] == "feedback")
        {
            if (!bool.TryParse(ReadOption(args, "--enabled", ""), out var enabled))
            {
                error.WriteLine("Missing required option: --enabled true|false");
                return 10;
            }

            var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
            var config = ConfigStore.LoadOrCreate(configPath);
            var endpointUrl = ReadOption(args, "--endpoint", config.Feedback.EndpointUrl);
            // The fallback is the saved AutoSubmit value rendered by bool.ToString as "True" or
            // "False", which bool.TryParse reads back. Leaving "--auto-submit" out therefore keeps
            // the current setting. Any explicit value other than true or false gives exit 10.
            if (!bool.TryParse(ReadOption(args, "--auto-submit", config.Feedback.AutoSubmit.ToString()), out var autoSubmit))
            {
                error.WriteLine("Invalid option: --auto-submit must be true|false");
                return 10;
            }

            config = config with
            {
                Feedback = config.Feedback with
                {
                    Enabled = enabled,
                    AutoSubmit = autoSubmit,
                    EndpointUrl = endpointUrl
                }
            };
            ConfigStore.Save(configPath, config);
            var feedbackResult = new
            {
                configPath,
                feedback = config.Feedback
            };
            output.WriteLine(JsonSerializer.Serialize(feedbackResult, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 2 && args[0] == "settings" && args[1] == "test-account")
        {
            if (!bool.TryParse(ReadOption(args, "--enabled", ""), out var enabled))
            {
                error.WriteLine("Missing required option: --enabled true|false");
                return 10;
            }

            var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
            var config = ConfigStore.LoadOrCreate(configPath);
            // The email is trimmed and the plan is trimmed and lowercased before validation, so "
            // PRO " is accepted as "pro". An email that is blank after trimming is refused.
            var email = ReadOption(args, "--email", "tester@cwd.example").Trim();
            var plan = ReadOption(args, "--plan", "free").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email))
            {
                error.WriteLine("Invalid option: --email must not be empty");
                return 10;
            }

            // Only the two plan names are accepted. The check runs before the free-tester override
            // below, so an invalid plan is refused even for the built-in tester.
            if (plan != "free" && plan != "pro")
            {
                error.WriteLine("Invalid option: --plan must be free or pro");
                return 10;
            }

            // For the built-in free tester identity the plan is pinned to "free", even when
            // "--plan pro" was given.
            if (AccountIdentityPolicy.IsBuiltInFreeTester(email))
            {
                plan = "free";
            }

            // Enabling writes a signed-in account with status "tester", stamped with the local
            // time. Disabling replaces the whole account section with the default record, which
            // drops any email or plan saved before.
            config = config with
            {
                Account = enabled
                    ? AccountConfig.CreateDefault() with
                    {
                        SignedIn = true,
                        Email = email,
                        Plan = plan,
                        Status = "tester",
                        LastAuthenticatedAt = DateTimeOffset.Now
                    }
                    : AccountConfig.CreateDefault()
            };
            ConfigStore.Save(configPath, config);

            // The summary reads back from the saved record, so the plan shown is the one after the
            // free-tester override, not necessarily the one typed on the command line.
            var accountResult = new
            {
                mode = "settings test-account",
                configPath,
                signedIn = config.Account.SignedIn,
                email = config.Account.Email,
                plan = config.Account.Plan,
                subscriptionStatus = config.Account.Status,
                externalEffects = false
            };
            output.WriteLine(JsonSerializer.Serialize(accountResult, WatchdogJson.Options));
            return 0;
        }

        // Bridge commands work through a bridge directory. host-bridge-status writes this host's
        // health summary there, wsl-bridge-request writes a dry-run repair request, and
        // host-bridge-process answers pending requests. Only the first of the three takes the
        // platform profile resolved above.
        if (args.Length >= 1 && args[0] == "host-bridge-status")
        {
            return RunHostBridgeStatus(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "wsl-bridge-request")
        {
            return RunWslBridgeRequest(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "host-bridge-process")
        {
            return RunHostBridgeProcess(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "check")
        {
            // One health check is run with the full argument list, so options such as "--mode",
            // "--codex-home", "--project" and "--platform" shape it. The exit code follows the
            // overall status in both JSON and text output.
            var result = RunCheck(args);
            var snapshot = result.Snapshot;
            var overallStatus = result.OverallStatus;
            var exitCode = ResolveExitCode(overallStatus);

            // JSON output is a projection, not the raw snapshot. Collector and finding enums
            // become fixed uppercase wire strings through ToWireStatus and ToWireSeverity, and the
            // per-session token ledger is reduced to totals plus a short list.
            if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
            {
                // TokenSummary sums each usage field over every session in the ledger, counts
                // sessions with at least one token event, and lists at most ten sessions ordered
                // by TotalTokens, largest first. With an empty ledger the counts and sums are 0
                // and ActiveSessions is empty. For example, session totals of 500, 2000 and 40
                // give TotalTokens 2540 and list the sessions in the order 2000, 500, 40.
                var checkResult = new
                {
                    snapshot.SchemaVersion,
                    snapshot.SnapshotId,
                    snapshot.CreatedAt,
                    snapshot.CollectMode,
                    OverallStatus = overallStatus,
                    Collectors = snapshot.CollectorResults
                        .Select(result => new
                        {
                            result.CollectorId,
                            Status = ToWireStatus(result.Status),
                            result.EvidenceCount
                        })
                        .ToArray(),
                    Findings = snapshot.Findings
                        .Select(finding => new
                        {
                            finding.FindingId,
                            finding.Title,
                            Severity = ToWireSeverity(finding.Severity),
                            finding.Dimension,
                            finding.Confidence,
                            finding.Impact
                        })
                        .ToArray(),
                    snapshot.HealthSummary,
                    snapshot.CodexConfiguration,
                    snapshot.SessionEvents,
                    snapshot.SessionResume,
                    snapshot.PlatformEnvironment,
                    snapshot.WslHostBridge,
                    snapshot.ProbeRegistry,
                    snapshot.DataConfidence,
                    snapshot.OperationalDiagnostics,
                    snapshot.ProjectPressure,
                    snapshot.RepairSuggestions,
                    TokenSummary = new
                    {
                        SessionCount = snapshot.SessionLedger.Length,
                        SessionsWithTokens = snapshot.SessionLedger.Count(session => session.TokenEventCount > 0),
                        TotalTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.TotalTokens),
                        InputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.InputTokens),
                        CachedInputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.CachedInputTokens),
                        OutputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.OutputTokens),
                        ReasoningOutputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.ReasoningOutputTokens),
                        snapshot.TokenTrend,
                        ActiveSessions = snapshot.SessionLedger
                            .OrderByDescending(session => session.TotalUsage.TotalTokens)
                            .Take(10)
                            .Select(session => new
                            {
                                session.SessionId,
                                Confidence = session.Confidence.ToString().ToUpperInvariant(),
                                session.TokenEventCount,
                                session.TotalUsage.TotalTokens,
                                session.TotalUsage.InputTokens,
                                session.TotalUsage.CachedInputTokens,
                                session.TotalUsage.OutputTokens,
                                session.TotalUsage.ReasoningOutputTokens,
                                MaxTurnTotalTokens = session.MaxTurnDeltaUsage.TotalTokens,
                                session.CacheHitRatio,
                                session.FileBytes,
                                session.LastActivityAt
                            })
                            .ToArray()
                    }
                };

                output.WriteLine(JsonSerializer.Serialize(checkResult, WatchdogJson.Options));
                return exitCode;
            }

            // Without "--json" only the status word is printed, and the exit code still carries
            // the level. A DEGRADED snapshot prints "LCwd: DEGRADED" and returns 2.
            output.WriteLine($"LCwd: {overallStatus}");
            return exitCode;
        }

        if (args.Length >= 1 && args[0] == "watch")
        {
            return RunWatch(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "token-live")
        {
            return RunTokenLive(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "history-latest")
        {
            return RunHistoryLatest(args, output, error);
        }

        // The update, method-pack, release, feedback, startup, export and probe commands are
        // handled by the Run* methods below. Those given platformProfile take their default config
        // path, queue path and update platform key from it.
        if (args.Length >= 1 && args[0] == "update-check")
        {
            return RunUpdateCheck(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "update-ignore")
        {
            return RunUpdateIgnore(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "update-prepare")
        {
            return RunUpdatePrepare(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "method-update-check")
        {
            return RunMethodUpdateCheck(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "method-update-apply")
        {
            return RunMethodUpdateApply(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "release-manifest")
        {
            return RunReleaseManifest(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "feedback-enqueue")
        {
            return RunFeedbackEnqueue(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "codex-error-report-enqueue")
        {
            return RunCodexErrorReportEnqueue(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "feedback-status")
        {
            return RunFeedbackStatus(args, output, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "feedback-send")
        {
            return RunFeedbackSend(args, output, error, platformProfile);
        }

        if (args.Length >= 1 && args[0] == "startup-plan")
        {
            return RunStartupPlan(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "export-data")
        {
            return RunExportData(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "probe-plan")
        {
            return RunProbePlan(args, output, error);
        }

        if (args.Length >= 1 && args[0] == "report")
        {
            // "--out" is checked before RunCheck, so a missing path fails at once with exit 10 and
            // no health check is run.
            var outPath = ReadOption(args, "--out", "");
            if (string.IsNullOrWhiteSpace(outPath))
            {
                error.WriteLine("Missing required option: --out <report.md>");
                return 10;
            }

            var result = RunCheck(args);
            var markdown = MarkdownReportWriter.Write(result.Snapshot, result.OverallStatus);
            // For a bare file name, GetDirectoryName returns an empty string. CreateDirectory is
            // then skipped and the file is written relative to the current directory. The same
            // guard precedes every file write in this method.
            var outDirectory = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }

            File.WriteAllText(outPath, markdown);
            output.WriteLine(outPath);
            // The report is written whatever the health result, but the exit code still reflects
            // the status. A CRITICAL snapshot returns 3 after the file exists.
            return ResolveExitCode(result.OverallStatus);
        }

        if (args.Length >= 1 && args[0] == "project-pack")
        {
            // The project defaults to the current directory. It must exist, or the command exits
            // 10 before any file is written.
            var projectPath = ReadOption(args, "--project", Directory.GetCurrentDirectory());
            var outPath = ReadOption(args, "--out", "");
            if (string.IsNullOrWhiteSpace(outPath))
            {
                error.WriteLine("Missing required option: --out <project-pack.md>");
                return 10;
            }

            if (!Directory.Exists(projectPath))
            {
                error.WriteLine($"Project path not found: {projectPath}");
                return 10;
            }

            var markdown = ProjectContextPackWriter.WriteMarkdown(projectPath);
            var outDirectory = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }
            File.WriteAllText(outPath, markdown);

            // With "--json", the code graph tool probe runs after the pack is written and is
            // reported with the absolute project path. externalEffects is true because a file has
            // been created.
            if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
            {
                var probe = CodeGraphToolProbe.Probe(projectPath);
                var result = new
                {
                    mode = "project-pack",
                    projectPath = Path.GetFullPath(projectPath),
                    packetPath = outPath,
                    probe.IsAvailable,
                    probe.ToolName,
                    probe.Source,
                    externalEffects = true
                };
                output.WriteLine(JsonSerializer.Serialize(result, WatchdogJson.Options));
                return 0;
            }

            output.WriteLine(outPath);
            return 0;
        }

        if (args.Length >= 1 && args[0] == "repair-package")
        {
            var outPath = ReadOption(args, "--out", "");
            if (string.IsNullOrWhiteSpace(outPath))
            {
                error.WriteLine("Missing required option: --out <repair-package.md>");
                return 10;
            }

            // The target id is built from "--date", or from today's local date when the option is
            // absent or does not parse.
            var targetId = BomRepairTargetPolicy.BuildTargetId(
                ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now)));
            var result = RunCheck(args);
            var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
            // An existing config file is loaded. Without one, defaults are used in memory and
            // LoadOrCreate is never called, so this command does not produce a config file as a
            // side effect.
            var config = File.Exists(configPath) ? ConfigStore.LoadOrCreate(configPath) : WatchdogConfig.CreateDefault();
            var methodPack = RepairMethodPackStore.LoadOrDefault(
                config.RepairMethods.CachePath);
            // The package combines the fresh snapshot, its status, the target id and the repair
            // method pack read from the configured cache path.
            var markdown = RepairPackageWriter.WriteMarkdown(result.Snapshot, result.OverallStatus, targetId, methodPack);
            var outDirectory = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }

            File.WriteAllText(outPath, markdown);
            output.WriteLine(outPath);
            // repair-package returns 0 whatever the health status, unlike report, which exits by
            // status.
            return 0;
        }

        if (args.Length >= 1 && args[0] == "action-plan")
        {
            var requestsPath = ReadOption(args, "--requests", "");
            if (string.IsNullOrWhiteSpace(requestsPath))
            {
                error.WriteLine("Missing required option: --requests <repair-chat-response.json>");
                return 10;
            }

            if (!File.Exists(requestsPath))
            {
                error.WriteLine($"Request file not found: {requestsPath}");
                return 10;
            }

            // Deserialize returns null for a JSON null, and a document with no toolRequests
            // property leaves ToolRequests null. Either way the gate receives an empty list.
            // Malformed JSON throws JsonException, which nothing in Invoke catches.
            var document = JsonSerializer.Deserialize<ToolRequestDocument>(File.ReadAllText(requestsPath), WatchdogJson.Options);
            var plan = ToolRequestGate.CreatePlan(document?.ToolRequests ?? Array.Empty<ToolRequest>());
            output.WriteLine(JsonSerializer.Serialize(plan, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 1 && args[0] == "action-run")
        {
            var toolId = ReadOption(args, "--tool-id", "");
            if (string.IsNullOrWhiteSpace(toolId))
            {
                error.WriteLine("Missing required option: --tool-id <tool-id>");
                return 10;
            }

            var dryRun = HasFlag(args, "--dry-run");
            // A single request goes through the same gate that action-plan uses, and its one plan
            // item is taken back. Approved is false, so approval is never granted from the command
            // line.
            var plan = ToolRequestGate.CreatePlan(new[]
            {
                new ToolRequest(
                    ToolId: toolId,
                    Reason: "CLI action run request.",
                    DryRunOnly: dryRun,
                    Approved: false)
            }).Items[0];
            // A Blocked tool stops with the gate's reason and exit 10, whether or not "--dry-run"
            // was given.
            if (plan.Decision == ToolActionDecision.Blocked)
            {
                error.WriteLine(plan.DecisionReason);
                return 10;
            }

            // A tool that needs confirmation may only be previewed. With "--dry-run" it continues;
            // without it the gate's reason is printed and the exit code is 10.
            if (plan.Decision == ToolActionDecision.NeedsConfirmation && !dryRun)
            {
                error.WriteLine(plan.DecisionReason);
                return 10;
            }

            // The orphan app-server tool has only a dry-run planner; without "--dry-run" the gate's
            // NeedsConfirmation has refused it above.
            if (string.Equals(toolId, "A_KILL_ORPHAN_APP_SERVER", StringComparison.OrdinalIgnoreCase) && dryRun)
            {
                // The orphan planner works from the process snapshot source for the resolved
                // platform. Executed, RequiresUserConfirmation and the candidates in the output
                // come from the planner's result, while decision and safety level come from the
                // gate.
                var orphanPlan = OrphanAppServerDryRunPlanner.PlanAsync(
                        PlatformProcessSnapshotSourceFactory.Create(platformProfile),
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                var orphanResult = new
                {
                    toolId,
                    decision = plan.Decision,
                    safetyLevel = plan.SafetyLevel,
                    dryRun = true,
                    executed = orphanPlan.Executed,
                    requiresUserConfirmation = orphanPlan.RequiresUserConfirmation,
                    candidateCount = orphanPlan.CandidateCount,
                    candidates = orphanPlan.Candidates
                };
                output.WriteLine(JsonSerializer.Serialize(orphanResult, WatchdogJson.Options));
                return 0;
            }

            // Tool ids are compared case-insensitively against fixed names. The three
            // monitoring-data ids map to a period through ResolveMonitoringDataPeriod, so six ids
            // in all count as export tools.
            var isSnapshotExport = string.Equals(toolId, "A_EXPORT_FORENSIC_REPORT", StringComparison.OrdinalIgnoreCase);
            var isContinuationPackExport = string.Equals(toolId, "A_EXPORT_CONTINUATION_PACK", StringComparison.OrdinalIgnoreCase);
            var isProjectPackExport = string.Equals(toolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase);
            var monitoringDataExportPeriod = ResolveMonitoringDataPeriod(toolId);
            var isExportTool = isSnapshotExport || isContinuationPackExport || isProjectPackExport || monitoringDataExportPeriod is not null;
            var executed = false;
            // Any other tool that passed the gate is reported with supported false and executed
            // false, and still exits 0. The supported field, not the exit code, tells the caller
            // that nothing ran.
            if (!isExportTool)
            {
                var result = new
                {
                    toolId,
                    decision = plan.Decision,
                    safetyLevel = plan.SafetyLevel,
                    supported = false,
                    executed,
                    requiresUserConfirmation = plan.RequiresUserConfirmation
                };
                output.WriteLine(JsonSerializer.Serialize(result, WatchdogJson.Options));
                return 0;
            }

            // Export tools need "--out" even in a dry run, because the path appears in the
            // response and in the action history.
            var outPath = ReadOption(args, "--out", "");
            if (string.IsNullOrWhiteSpace(outPath))
            {
                error.WriteLine("Missing required option: --out <report.md>");
                return 10;
            }

            // A dry run builds and writes nothing. A real run picks the text: the project pack for
            // the big-project tool, a period export for the data tools, and otherwise a forensic
            // report or continuation pack from a fresh health check.
            if (!dryRun)
            {
                var outputText = isProjectPackExport
                    ? ProjectContextPackWriter.WriteMarkdown(ReadOption(args, "--project", Directory.GetCurrentDirectory()))
                    : monitoringDataExportPeriod is not null
                        ? BuildMonitoringDataExportText(args, monitoringDataExportPeriod.Value)
                        : BuildSnapshotExportMarkdown(args, isContinuationPackExport);
                var outDirectory = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(outDirectory))
                {
                    Directory.CreateDirectory(outDirectory);
                }
                File.WriteAllText(outPath, outputText);
            }

            // A history entry is appended only when "--history" is given. Dry runs are recorded
            // too, with Executed false and the out path that was not written.
            var historyPath = ReadOption(args, "--history", "");
            if (!string.IsNullOrWhiteSpace(historyPath))
            {
                ActionHistoryStore.Append(historyPath, new ActionHistoryEntry(
                    CreatedAt: DateTimeOffset.Now,
                    Mode: "action-run",
                    ToolId: toolId,
                    Decision: plan.Decision,
                    SafetyLevel: plan.SafetyLevel,
                    DryRun: dryRun,
                    Executed: !dryRun,
                    OutputPath: outPath));
            }

            // executed mirrors !dryRun, so a dry run reports false even though the export tool is
            // supported.
            var snapshotExportResult = new
            {
                toolId,
                decision = plan.Decision,
                safetyLevel = plan.SafetyLevel,
                executed = !dryRun,
                dryRun,
                outPath,
                requiresUserConfirmation = plan.RequiresUserConfirmation
            };
            output.WriteLine(JsonSerializer.Serialize(snapshotExportResult, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 1 && args[0] == "bom-plan")
        {
            // bom-plan builds the send request from the package path without reading the file or
            // checking that it exists. The round id is fixed at "001".
            var packagePath = ReadOption(args, "--package", "");
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                error.WriteLine("Missing required option: --package <repair-package.md>");
                return 10;
            }

            var request = BomCodexSendRequest.Create(
                targetId: BomRepairTargetPolicy.BuildTargetId(
                    ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now))),
                packagePath: packagePath,
                roundId: "001");
            // The plan only names the endpoint and the request that bom-send would use; nothing is
            // sent.
            var directoryPlan = new
            {
                endpoint = "/api/services/codex/send",
                request
            };
            output.WriteLine(JsonSerializer.Serialize(directoryPlan, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 1 && args[0] == "bom-bootstrap")
        {
            // The bootstrap plan combines the date, the BomLight path and project id from config,
            // and a project path defaulting to the current directory. It is printed, not carried
            // out.
            var config = ConfigStore.LoadOrCreate(ReadOption(args, "--config", DefaultConfigPath(platformProfile)));
            var date = ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now));
            var projectPath = ReadOption(args, "--project-path", Directory.GetCurrentDirectory());
            var plan = BomRepairBootstrapPlan.Create(
                date,
                config.BomLight.BomLightPath,
                config.BomLight.ProjectId,
                projectPath);
            output.WriteLine(JsonSerializer.Serialize(plan, WatchdogJson.Options));
            return 0;
        }

        if (args.Length >= 1 && args[0] == "bom-send")
        {
            // bom-send checks in order: "--dry-run" present, no execute-style flag, package path
            // given and existing, policy allowing it, valid round id. Each failure exits 10 before
            // any HTTP client is created.
            if (!HasFlag(args, "--dry-run"))
            {
                error.WriteLine("Missing required option: --dry-run");
                return 10;
            }

            // Any of the three execute-style flags is refused even when "--dry-run" is also
            // present, so only a pure dry-run request gets through.
            if (HasFlag(args, "--execute") || HasFlag(args, "--owner-confirmed") || HasFlag(args, "--one-time-owner-approved"))
            {
                error.WriteLine("bom-send currently supports dry-run only; execute flags are not accepted.");
                return 10;
            }

            var packagePath = ReadOption(args, "--package", "");
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                error.WriteLine("Missing required option: --package <repair-package.md>");
                return 10;
            }

            if (!File.Exists(packagePath))
            {
                error.WriteLine($"Package file not found: {packagePath}");
                return 10;
            }

            var config = ConfigStore.LoadOrCreate(ReadOption(args, "--config", DefaultConfigPath(platformProfile)));
            // The policy is evaluated from the loaded config, and a refusal prints its reason.
            var policy = BomRepairPolicy.EvaluateDryRun(config);
            if (!policy.Allowed)
            {
                error.WriteLine(policy.Reason);
                return 10;
            }

            var date = ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now));
            // The round id defaults to "001" and must pass the correlation id check, whose message
            // lists the allowed characters and length.
            var roundId = ReadOption(args, "--round-id", "001");
            if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(roundId))
            {
                error.WriteLine("Round id is invalid; use 1-128 ASCII letters, digits, dot, underscore, or hyphen.");
                return 10;
            }

            // The base URL comes from "--base-url" or the BomLight config. A value that is not an
            // absolute URI makes the Uri constructor throw before any request is made.
            var baseUrl = ReadOption(args, "--base-url", config.BomLight.BaseUrl);

            // The client lives only for this command and is disposed when the block ends. The
            // five-second timeout bounds each request the transport makes.
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(5)
            };
            var service = new BomRepairService(new BomLightClient(new HttpBomLightTransport(httpClient)));
            var result = service.SendDryRunAsync(packagePath, date, roundId).GetAwaiter().GetResult();
            var response = new
            {
                endpoint = "/api/services/codex/send",
                result.Request.TargetId,
                result.Request.PackagePath,
                result.Request.CwdBox.BoxId,
                result.Request.CwdBox.RoundId,
                dryRun = true,
                result.Accepted,
                result.StatusCode,
                result.Reason
            };
            output.WriteLine(JsonSerializer.Serialize(response, WatchdogJson.Options));
            // The JSON summary is printed either way. The exit code is 4 when the service did not
            // accept the dry-run send.
            return result.Accepted ? 0 : 4;
        }

        if (args.Length >= 1 && args[0] == "bom-receive")
        {
            // bom-receive checks the same dry-run policy as bom-send before any network call.
            var config = ConfigStore.LoadOrCreate(ReadOption(args, "--config", DefaultConfigPath(platformProfile)));
            var policy = BomRepairPolicy.EvaluateDryRun(config);
            if (!policy.Allowed)
            {
                error.WriteLine(policy.Reason);
                return 10;
            }

            var date = ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now));
            // Unlike bom-send, there is no "001" default here; an absent "--round-id" passes an
            // empty string to the correlation check.
            var roundId = ReadOption(args, "--round-id", "");
            if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(roundId))
            {
                error.WriteLine("Round id is invalid; use 1-128 ASCII letters, digits, dot, underscore, or hyphen.");
                return 10;
            }

            var baseUrl = ReadOption(args, "--base-url", config.BomLight.BaseUrl);
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(5)
            };
            var service = new BomRepairService(new BomLightClient(new HttpBomLightTransport(httpClient)));
            var result = service.ReceiveAsync(date, roundId).GetAwaiter().GetResult();
            var outPath = ReadOption(args, "--out", "");
            // The received result is saved only when something arrived and "--out" was given.
            // outPath in the response is blanked when nothing was received, so it names a file
            // only when one was written.
            if (result.Received && !string.IsNullOrWhiteSpace(outPath))
            {
                var outDirectory = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(outDirectory))
                {
                    Directory.CreateDirectory(outDirectory);
                }
                File.WriteAllText(outPath, JsonSerializer.Serialize(result.Result, WatchdogJson.Options));
            }

            var response = new
            {
                endpoint = "/api/services/codex/receive",
                result.Request.TargetId,
                RoundId = result.Request.RoundId,
                result.Received,
                result.StatusCode,
                result.Reason,
                outPath = result.Received ? outPath : "",
                result = result.Result
            };
            output.WriteLine(JsonSerializer.Serialize(response, WatchdogJson.Options));
            // Exit 4 means nothing was received; the response JSON still carries the status code
            // and reason.
            return result.Received ? 0 : 4;
        }

        if (args.Length >= 1 && args[0] == "bom-health")
        {
            // bom-health reads no config and uses its own built-in default base URL. The timeout
            // is two seconds, and exit 4 reports an unreachable service.
            var baseUrl = ReadOption(args, "--base-url", "http://127.0.0.1:8765");
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(2)
            };
            var client = new BomLightClient(new HttpBomLightTransport(httpClient));
            var result = client.CheckHealthAsync().GetAwaiter().GetResult();
            var response = new
            {
                result.Reachable,
                result.StatusCode
            };
            output.WriteLine(JsonSerializer.Serialize(response, WatchdogJson.Options));
            return result.Reachable ? 0 : 4;
        }

        // Unmatched commands, including a misspelled or wrongly cased command name, print the full
        // usage line and return 10.
        error.WriteLine("Usage: codex-watchdog --version | version-info --json | settings bom-repair-chat --enabled true|false | settings updates --enabled true|false --feed URL | settings feedback --enabled true|false --endpoint URL | settings test-account --enabled true|false | check | update-check | update-ignore --version VERSION | update-prepare --owner-confirmed true --out DIR | method-update-check | method-update-apply | release-manifest --version VERSION --package package.zip --out updates.json --ledger release-ledger.jsonl --owner-confirmed true --skill-library-reviewed true --skill-library-version VERSION | feedback-enqueue --kind bug|crash|suggestion --message TEXT | codex-error-report-enqueue --runbook FILE --report FILE | feedback-status | feedback-send | host-bridge-status --out DIR | wsl-bridge-request --bridge-dir DIR --tool-id TOOL --owner-approved true | host-bridge-process --bridge-dir DIR | watch | token-live | history-latest | startup-plan --out install.ps1 | export-data --period day|week|month --out data.json | probe-plan --out DIR | report --out report.md | project-pack --project PATH --out project-pack.md | repair-package --out repair-package.md | action-plan --requests response.json | action-run --tool-id TOOL | bom-plan --package repair-package.md | bom-bootstrap | bom-send --dry-run --package repair-package.md | bom-receive | bom-health");
        return 10;
    }

    /// <summary>
    /// With "--json", it prints product, current and next version, channel, build and status from
    /// ProductInfo. Otherwise a single line with the display version, channel and status. Both
    /// forms exit 0.
    /// </summary>
    private static int RunVersionInfo(string[] args, TextWriter output)
    {
        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var versionResult = new
            {
                mode = "version-info",
                product = ProductInfo.Manifest.Product,
                currentVersion = ProductInfo.Version,
                nextVersion = ProductInfo.NextVersion,
                channel = ProductInfo.Channel,
                build = ProductInfo.Build,
                status = ProductInfo.Status
            };
            output.WriteLine(JsonSerializer.Serialize(versionResult, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine($"LCwd {ProductInfo.DisplayVersion} ({ProductInfo.Channel}, {ProductInfo.Status})");
        return 0;
    }

    /// <summary>
    /// Runs a health check and writes a WslHostBridgeStatus record for this host into the bridge
    /// directory through WslHostBridgeStore. It then prints either the written path or a JSON
    /// wrapper around the record.
    /// </summary>
    private static int RunHostBridgeStatus(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        // "--out" wins over "--bridge-dir", so either option can name the directory; with neither
        // given the command exits 10.
        var outPath = ReadOption(args, "--out", ReadOption(args, "--bridge-dir", ""));
        if (string.IsNullOrWhiteSpace(outPath))
        {
            error.WriteLine("Missing required option: --out <bridge-dir>");
            return 10;
        }

        var date = ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now));
        var targetId = ReadOption(args, "--target-id", BomRepairTargetPolicy.BuildTargetId(date));
        // The default host id is the platform kind lowercased plus "-host". For kind LinuxDesktop
        // that gives "linuxdesktop-host".
        var hostId = ReadOption(args, "--host-id", $"{platformProfile.Kind.ToString().ToLowerInvariant()}-host");
        // A full health check runs here, so the status reflects this host now rather than the
        // latest stored history entry.
        var result = RunCheck(args);
        // The two capability flags come from the profile, mapping SupportsRepairExecution to
        // SupportsDryRunRepair and SupportsCodexDesktopHost to SupportsVisibleDelivery. Warnings
        // holds at most ten finding ids of Warning severity, in snapshot order; Info and Critical
        // findings are left out.
        var status = new WslHostBridgeStatus(
            ProtocolVersion: 1,
            GeneratedAt: DateTimeOffset.Now,
            HostId: hostId,
            HostPlatformKind: platformProfile.Kind.ToString(),
            HostMonitoringMode: platformProfile.MonitoringMode.ToString(),
            SnapshotId: result.Snapshot.SnapshotId,
            OverallStatus: result.OverallStatus,
            CollectorCount: result.Snapshot.CollectorResults.Length,
            FindingCount: result.Snapshot.Findings.Length,
            TargetId: targetId,
            SupportsDryRunRepair: platformProfile.SupportsRepairExecution,
            SupportsVisibleDelivery: platformProfile.SupportsCodexDesktopHost,
            Warnings: result.Snapshot.Findings
                .Where(finding => finding.Severity == FindingSeverity.Warning)
                .Select(finding => finding.FindingId)
                .Take(10)
                .ToArray());
        var statusPath = WslHostBridgeStore.WriteHostStatus(outPath, status);

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var bridgeResult = new
            {
                mode = "host-bridge-status",
                bridgeDir = outPath,
                statusPath,
                status
            };
            output.WriteLine(JsonSerializer.Serialize(bridgeResult, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine(statusPath);
        return 0;
    }

    /// <summary>
    /// Writes one dry-run repair request into the bridge directory for a host to pick up, after
    /// checking the directory, the tool id and the owner approval flag.
    /// </summary>
    private static int RunWslBridgeRequest(string[] args, TextWriter output, TextWriter error)
    {
        var bridgeDir = ReadOption(args, "--bridge-dir", "");
        if (string.IsNullOrWhiteSpace(bridgeDir))
        {
            error.WriteLine("Missing required option: --bridge-dir <dir>");
            return 10;
        }

        var toolId = ReadOption(args, "--tool-id", "");
        if (string.IsNullOrWhiteSpace(toolId))
        {
            error.WriteLine("Missing required option: --tool-id <tool-id>");
            return 10;
        }

        // "--owner-approved false" is refused just like a missing option. Only a value that parses
        // to true lets the request be written.
        if (!bool.TryParse(ReadOption(args, "--owner-approved", ""), out var ownerApproved) || !ownerApproved)
        {
            error.WriteLine("Missing required option: --owner-approved true");
            return 10;
        }

        var reason = ReadOption(args, "--reason", "WSL host bridge dry-run request.");
        // The request is always written as owner-approved and dry run. Text mode prints only the
        // new request id, which a caller can match against the host's later response.
        var request = WslHostBridgeStore.WriteDryRunRequest(
            bridgeDir,
            toolId,
            reason,
            ownerApproved: true,
            requestedAt: DateTimeOffset.Now);
        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var bridgeResult = new
            {
                mode = "wsl-bridge-request",
                bridgeDir,
                request
            };
            output.WriteLine(JsonSerializer.Serialize(bridgeResult, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine(request.RequestId);
        return 0;
    }

    /// <summary>
    /// Answers every pending request in the bridge directory with a response record and never runs
    /// a tool. Each request gets a gate decision, which is overridden to Blocked when the file
    /// lacks owner approval or asks for a real run.
    /// </summary>
    private static int RunHostBridgeProcess(string[] args, TextWriter output, TextWriter error)
    {
        var bridgeDir = ReadOption(args, "--bridge-dir", "");
        if (string.IsNullOrWhiteSpace(bridgeDir))
        {
            error.WriteLine("Missing required option: --bridge-dir <dir>");
            return 10;
        }

        var requests = WslHostBridgeStore.ReadPendingRequests(bridgeDir);
        var responses = new List<WslHostBridgeRepairResponse>();
        foreach (var request in requests)
        {
            // The gate is asked with Approved and DryRunOnly both set, so its decision reflects
            // only the tool itself. The file's own flags are checked afterwards.
            var plan = ToolRequestGate.CreatePlan(new[]
            {
                new ToolRequest(
                    ToolId: request.ToolId,
                    Reason: request.Reason,
                    DryRunOnly: true,
                    Approved: true)
            }).Items[0];
            var decision = plan.Decision;
            var decisionReason = plan.DecisionReason;
            // Owner approval is checked first, so a request that is neither approved nor dry run
            // gets the approval message.
            if (!request.OwnerApproved)
            {
                decision = ToolActionDecision.Blocked;
                decisionReason = "Owner approval is required before the host bridge accepts a repair request.";
            }
            else if (!request.DryRun)
            {
                decision = ToolActionDecision.Blocked;
                decisionReason = "Only dry-run WSL host bridge repair requests are accepted.";
            }

            // Every response reports DryRun true, Executed false and an empty output path,
            // whatever the decision. The safety level is the gate's even when the request was
            // blocked here.
            var response = new WslHostBridgeRepairResponse(
                RequestId: request.RequestId,
                CreatedAt: DateTimeOffset.Now,
                ToolId: request.ToolId,
                Decision: decision.ToString(),
                SafetyLevel: plan.SafetyLevel.ToString(),
                DryRun: true,
                Executed: false,
                Message: decisionReason,
                OutputPath: "");
            // Each response is written as soon as it is built, so an exception partway through
            // leaves the earlier responses on disk.
            WslHostBridgeStore.WriteResponse(bridgeDir, response);
            responses.Add(response);
        }

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var processResult = new
            {
                mode = "host-bridge-process",
                bridgeDir,
                processedCount = responses.Count,
                responses
            };
            output.WriteLine(JsonSerializer.Serialize(processResult, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine($"Processed {responses.Count} WSL bridge request(s).");
        return 0;
    }

    private static int RunTokenLive(string[] args, TextWriter output, TextWriter error)
    {
        // The window lasts 10000 ms by default. A value of 0 polls straight after start, and a
        // negative or non-numeric value exits 10.
        if (!TryReadIntOption(args, "--duration-ms", 10000, out var durationMs) || durationMs < 0)
        {
            error.WriteLine("Invalid option: --duration-ms must be zero or a positive integer");
            return 10;
        }

        var platformProfile = ResolvePlatformProfile(args);
        // The session directory defaults to the profile's Codex sessions path; the platform is
        // resolved here from args rather than taken from Invoke.
        var codexSessionsPath = ReadOption(args, "--sessions", DefaultCodexSessionsPath(platformProfile));
        var meter = new LiveTokenMeter(codexSessionsPath);
        var result = RunLiveTokenWindow(meter, durationMs);

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var tokenResult = new
            {
                mode = "token-live",
                codexSessionsPath,
                result.WindowStartedAt,
                result.ObservedAt,
                entryCount = result.Entries.Count,
                result.WindowUsage.TotalTokens,
                result.WindowUsage.InputTokens,
                result.WindowUsage.CachedInputTokens,
                result.WindowUsage.OutputTokens,
                result.WindowUsage.ReasoningOutputTokens,
                entries = result.Entries.Select(entry => new
                {
                    entry.SessionId,
                    entry.TurnId,
                    entry.Sequence,
                    entry.ObservedAt,
                    Source = entry.Source.ToString().ToUpperInvariant(),
                    Confidence = entry.Confidence.ToString().ToUpperInvariant(),
                    LastTotalTokens = entry.Usage.TotalTokens,
                    DeltaTotalTokens = entry.DeltaUsage.TotalTokens,
                    TotalTokens = entry.TotalUsage.TotalTokens,
                    entry.DeltaUsage.InputTokens,
                    entry.DeltaUsage.CachedInputTokens,
                    entry.DeltaUsage.OutputTokens,
                    entry.DeltaUsage.ReasoningOutputTokens
                }).ToArray(),
                warnings = result.Warnings.ToArray()
            };
            output.WriteLine(JsonSerializer.Serialize(tokenResult, WatchdogJson.Options));
            return 0;
        }

        // The text summary gives the entry count, the window's total tokens and the warning count
        // on one line.
        output.WriteLine($"LCwd token-live: entries={result.Entries.Count} total_tokens={result.WindowUsage.TotalTokens} warnings={result.Warnings.Count}");
        return 0;
    }

    /// <summary>
    /// Runs its own health check with the command's arguments and renders either a continuation
    /// pack or the standard markdown report from it.
    /// </summary>
    private static string BuildSnapshotExportMarkdown(string[] args, bool isContinuationPack)
    {
        var result = RunCheck(args);
        return isContinuationPack
            ? ContinuationPackWriter.WriteMarkdown(result.Snapshot, result.OverallStatus)
            : MarkdownReportWriter.Write(result.Snapshot, result.OverallStatus);
    }

    /// <summary>
    /// Builds a day, week or month export of stored snapshot history for action-run. It uses the
    /// same builder and writers as export-data.
    /// </summary>
    private static string BuildMonitoringDataExportText(string[] args, MonitoringDataPeriod period)
    {
        // "md" and "markdown" select markdown. Every other value, including unknown ones, falls
        // back to JSON, whereas export-data refuses unknown formats.
        var format = ReadOption(args, "--format", "json").Trim().ToLowerInvariant();
        // In action-run, "--history" already names the action-history file, so the snapshot
        // history is read from "--snapshot-history" instead.
        var historyPath = ReadOption(args, "--snapshot-history", DefaultSnapshotHistoryPath(ResolvePlatformProfile(args)));
        // "--now" fixes the reference time that the period window is counted from. A missing or
        // unparseable value uses the current time.
        var now = ReadDateTimeOffsetOption(args, "--now", DateTimeOffset.Now);
        var historyEntries = SnapshotHistoryStore.ReadAll(historyPath);
        var timeZone = MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone();
        var export = MonitoringDataExportBuilder.Build(historyEntries, period, now, timeZone);
        return format is "md" or "markdown"
            ? MonitoringDataExportWriter.WriteMarkdown(export)
            : MonitoringDataExportWriter.WriteJson(export);
    }

    /// <summary>
    /// Reads the update feed and reports the planner's decision. Disabled updates and a missing
    /// feed are answered without any network call.
    /// </summary>
    private static int RunUpdateCheck(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        var currentVersion = ReadOption(args, "--current-version", ProductInfo.Version);
        var feedUrlOption = ReadOption(args, "--feed", "");
        var hasFeedOverride = !string.IsNullOrWhiteSpace(feedUrlOption);
        // A "--feed" override lives only in this in-memory copy; the saved config is not changed
        // by update-check.
        var update = hasFeedOverride
            ? config.Update with { FeedUrl = feedUrlOption }
            : config.Update;

        // With updates disabled and no override, the decision is Disabled and the exit code is 0.
        // An explicit "--feed" runs the check even when updates are disabled.
        if (!update.Enabled && !hasFeedOverride)
        {
            return WriteUpdateCheckResult(
                args,
                output,
                new UpdateCheckResult
                {
                    Decision = UpdateDecision.Disabled,
                    CurrentVersion = currentVersion,
                    Reason = "Update checking is disabled."
                },
                configPath,
                update.FeedUrl,
                platformProfile);
        }

        // An enabled check with an empty feed URL reports NoFeedConfigured and also exits 0.
        if (string.IsNullOrWhiteSpace(update.FeedUrl))
        {
            return WriteUpdateCheckResult(
                args,
                output,
                new UpdateCheckResult
                {
                    Decision = UpdateDecision.NoFeedConfigured,
                    CurrentVersion = currentVersion,
                    Reason = "No update feed is configured."
                },
                configPath,
                "",
                platformProfile);
        }

        try
        {
            var manifest = UpdateFeedClient.ReadManifestAsync(update.FeedUrl).GetAwaiter().GetResult();
            // explicitFeed tells the planner that the feed came from the command line. The
            // platform key narrows the manifest to this platform, e.g. "macos" for MacOsNative.
            var result = UpdatePlanner.Evaluate(
                update,
                manifest,
                currentVersion,
                UpdatePlatformKey(platformProfile),
                explicitFeed: hasFeedOverride);
            return WriteUpdateCheckResult(args, output, result, configPath, update.FeedUrl, platformProfile);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or HttpRequestException)
        {
            error.WriteLine($"Update check failed: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Adds a version to the ignore list in the saved config and prints the resulting list.
    /// </summary>
    private static int RunUpdateIgnore(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var version = ReadOption(args, "--version", "");
        if (string.IsNullOrWhiteSpace(version))
        {
            error.WriteLine("Missing required option: --version <version>");
            return 10;
        }

        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        // The list is rebuilt with blanks dropped and duplicates removed case-insensitively,
        // keeping the first spelling. Saved ["1.2.0"] plus "1.2.0" stays ["1.2.0"]; plus "2.0.0"
        // gives ["1.2.0", "2.0.0"].
        var ignoredVersions = config.Update.IgnoredVersions
            .Append(version)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        config = config with
        {
            Update = config.Update with
            {
                IgnoredVersions = ignoredVersions
            }
        };
        ConfigStore.Save(configPath, config);

        var result = new
        {
            mode = "update-ignore",
            configPath,
            ignored = true,
            version,
            ignoredVersions
        };
        output.WriteLine(JsonSerializer.Serialize(result, WatchdogJson.Options));
        return 0;
    }

    /// <summary>
    /// Downloads and verifies an update package into a chosen directory after explicit owner
    /// confirmation.
    /// </summary>
    private static int RunUpdatePrepare(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        // Owner confirmation must be exactly "true" and is checked, with "--out", before the feed
        // is read, so a refused request makes no network call.
        if (!bool.TryParse(ReadOption(args, "--owner-confirmed", ""), out var ownerConfirmed) || !ownerConfirmed)
        {
            error.WriteLine("Missing required option: --owner-confirmed true");
            return 10;
        }

        var outDirectory = ReadOption(args, "--out", "");
        if (string.IsNullOrWhiteSpace(outDirectory))
        {
            error.WriteLine("Missing required option: --out <dir>");
            return 10;
        }

        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        var currentVersion = ReadOption(args, "--current-version", ProductInfo.Version);
        var feedUrlOption = ReadOption(args, "--feed", "");
        var hasFeedOverride = !string.IsNullOrWhiteSpace(feedUrlOption);
        // The feed override is applied to an in-memory copy only, as in update-check.
        var update = hasFeedOverride
            ? config.Update with { FeedUrl = feedUrlOption }
            : config.Update;

        try
        {
            // As in update-check, an explicit "--feed" runs even when updates are disabled; with
            // updates disabled or no feed the planner decides on an empty manifest and nothing is
            // read.
            var manifest = !string.IsNullOrWhiteSpace(update.FeedUrl) && (update.Enabled || hasFeedOverride)
                ? UpdateFeedClient.ReadManifestAsync(update.FeedUrl).GetAwaiter().GetResult()
                : new UpdateManifest();
            var result = UpdatePlanner.Evaluate(
                update,
                manifest,
                currentVersion,
                UpdatePlatformKey(platformProfile),
                explicitFeed: hasFeedOverride);
            // A missing asset counts as nothing to prepare even when a newer version is listed,
            // and the exit code is then 4 rather than 0.
            if (!result.UpdateAvailable || result.Asset is null)
            {
                var skippedResult = new
                {
                    mode = "update-prepare",
                    prepared = false,
                    configPath,
                    feedUrl = update.FeedUrl,
                    result
                };
                output.WriteLine(JsonSerializer.Serialize(skippedResult, WatchdogJson.Options));
                // Being up to date is success; any other reason for nothing to prepare is exit 4.
                return result.Decision == UpdateDecision.NoUpdate ? 0 : 4;
            }

            // The package is downloaded and verified against the manifest's size and SHA-256;
            // nothing is installed or run.
            var package = UpdatePackagePreparer.PrepareAsync(result.Asset, result.LatestVersion, outDirectory)
                .GetAwaiter().GetResult();
            var prepareResult = new
            {
                mode = "update-prepare",
                prepared = true,
                configPath,
                feedUrl = update.FeedUrl,
                result,
                package
            };
            output.WriteLine(JsonSerializer.Serialize(prepareResult, WatchdogJson.Options));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or HttpRequestException or UnauthorizedAccessException)
        {
            error.WriteLine($"Update prepare failed: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Reports whether a newer repair method pack is available. The pack comes from a feed, or from
    /// the built-in catalog when no feed is set.
    /// </summary>
    private static int RunMethodUpdateCheck(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        var feedOption = ReadOption(args, "--feed", "");
        var hasFeedOverride = !string.IsNullOrWhiteSpace(feedOption);
        var methodConfig = hasFeedOverride
            ? config.RepairMethods with { FeedUrl = feedOption }
            : config.RepairMethods;
        var entitlement = ResolveEntitlement(args);

        try
        {
            // Without a feed URL, the built-in catalog is built from the installed version and a
            // fixed publish date, so no network call is made.
            var manifest = !string.IsNullOrWhiteSpace(methodConfig.FeedUrl)
                ? RepairMethodPackFeedClient.ReadManifestAsync(methodConfig.FeedUrl, CancellationToken.None)
                    .GetAwaiter().GetResult()
                : RepairMethodPackCatalog.BuildDefault(
                    methodConfig.InstalledVersion,
                    RepairMethodPackCatalog.DefaultPublishedAt);
            // The entitlement from ResolveEntitlement is Free whatever is passed on the command
            // line.
            var result = RepairMethodPackPlanner.Evaluate(methodConfig, manifest, entitlement, hasFeedOverride);
            var checkResult = new
            {
                mode = "method-update-check",
                configPath,
                feedUrl = methodConfig.FeedUrl,
                entitlement = entitlement.Plan,
                result
            };
            output.WriteLine(JsonSerializer.Serialize(checkResult, WatchdogJson.Options));
            // Only an Error decision gives exit 4. Every other decision, including an update being
            // available, exits 0.
            return result.Decision == RepairMethodPackDecision.Error ? 4 : 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or HttpRequestException)
        {
            error.WriteLine($"Repair method update check failed: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Evaluates the same way as method-update-check. When an update is available, it saves the
    /// manifest to the method cache and records the new version and cache path in config.
    /// </summary>
    private static int RunMethodUpdateApply(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        var feedOption = ReadOption(args, "--feed", "");
        var hasFeedOverride = !string.IsNullOrWhiteSpace(feedOption);
        var methodConfig = hasFeedOverride
            ? config.RepairMethods with { FeedUrl = feedOption }
            : config.RepairMethods;
        var entitlement = ResolveEntitlement(args);

        try
        {
            var manifest = !string.IsNullOrWhiteSpace(methodConfig.FeedUrl)
                ? RepairMethodPackFeedClient.ReadManifestAsync(methodConfig.FeedUrl, CancellationToken.None)
                    .GetAwaiter().GetResult()
                : RepairMethodPackCatalog.BuildDefault(
                    methodConfig.InstalledVersion,
                    RepairMethodPackCatalog.DefaultPublishedAt);
            var result = RepairMethodPackPlanner.Evaluate(methodConfig, manifest, entitlement, hasFeedOverride);
            if (!result.UpdateAvailable)
            {
                var skippedResult = new
                {
                    mode = "method-update-apply",
                    applied = false,
                    result
                };
                output.WriteLine(JsonSerializer.Serialize(skippedResult, WatchdogJson.Options));
                // When nothing is applied, being up to date is success and any other decision
                // exits 4.
                return result.Decision == RepairMethodPackDecision.NoUpdate ? 0 : 4;
            }

            // The cache path is taken from "--cache", then from the config, then from
            // bom-method-library.json beside the config file.
            var cachePath = ReadOption(args, "--cache", methodConfig.CachePath);
            if (string.IsNullOrWhiteSpace(cachePath))
            {
                cachePath = DefaultRepairMethodCachePath(configPath);
            }

            // The pack is saved before the config. If saving throws, the config still names the
            // old installed version.
            RepairMethodPackStore.Save(cachePath, manifest);
            // The saved section is built from methodConfig, so a "--feed" override is kept in
            // config after a successful apply, together with the new cache path and LatestVersion.
            config = config with
            {
                RepairMethods = methodConfig with
                {
                    CachePath = cachePath,
                    InstalledVersion = manifest.LatestVersion
                }
            };
            ConfigStore.Save(configPath, config);
            var applyResult = new
            {
                mode = "method-update-apply",
                applied = true,
                configPath,
                cachePath,
                result,
                message = result.UserMessage
            };
            output.WriteLine(JsonSerializer.Serialize(applyResult, WatchdogJson.Options));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or HttpRequestException)
        {
            error.WriteLine($"Repair method update apply failed: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Writes a release manifest and ledger entry for a package. Five options are required, and
    /// they are checked in a fixed order before any file is touched.
    /// </summary>
    private static int RunReleaseManifest(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        // Owner confirmation must parse as true. It is checked first, so a refused request reports
        // only this missing option.
        if (!bool.TryParse(ReadOption(args, "--owner-confirmed", ""), out var ownerConfirmed) || !ownerConfirmed)
        {
            error.WriteLine("Missing required option: --owner-confirmed true");
            return 10;
        }

        var candidateVersion = ReadOption(args, "--version", "");
        if (string.IsNullOrWhiteSpace(candidateVersion))
        {
            error.WriteLine("Missing required option: --version <version>");
            return 10;
        }

        var packagePath = ReadOption(args, "--package", "");
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            error.WriteLine("Missing required option: --package <package.zip>");
            return 10;
        }

        var manifestPath = ReadOption(args, "--out", "");
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            error.WriteLine("Missing required option: --out <updates.json>");
            return 10;
        }

        var ledgerPath = ReadOption(args, "--ledger", "");
        if (string.IsNullOrWhiteSpace(ledgerPath))
        {
            error.WriteLine("Missing required option: --ledger <release-ledger.jsonl>");
            return 10;
        }

        try
        {
            // Product comes from ProductInfo. Current version, channel, platform and skill library
            // version fall back to ProductInfo or the profile's platform key. MajorChange and
            // OptimizeSkillLibraryReviewed are true only for a value that parses as true; anything
            // else, including a typo, counts as false.
            var manifest = ReleaseManifestWriter.Write(new ReleaseManifestWriteRequest
            {
                Product = ProductInfo.Manifest.Product,
                CurrentVersion = ReadOption(args, "--current-version", ProductInfo.Version),
                CandidateVersion = candidateVersion,
                Channel = ReadOption(args, "--channel", ProductInfo.Channel),
                Platform = ReadOption(args, "--platform", UpdatePlatformKey(platformProfile)),
                PackagePath = packagePath,
                ManifestPath = manifestPath,
                LedgerPath = ledgerPath,
                ReleaseNotes = ReadOption(args, "--release-notes", ""),
                OwnerConfirmed = true,
                MajorChange = bool.TryParse(ReadOption(args, "--major-change", "false"), out var major) && major,
                OptimizeSkillLibraryVersion = ReadOption(args, "--skill-library-version", ProductInfo.Manifest.OptimizeSkillLibraryVersion),
                OptimizeSkillLibraryReviewed = bool.TryParse(ReadOption(args, "--skill-library-reviewed", "false"), out var skillReviewed) && skillReviewed
            });
            if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
            {
                var result = new
                {
                    mode = "release-manifest",
                    externalEffects = true,
                    manifest
                };
                output.WriteLine(JsonSerializer.Serialize(result, WatchdogJson.Options));
                return 0;
            }

            output.WriteLine($"release-manifest: {manifest.CandidateVersion} -> {manifest.ManifestPath}");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            error.WriteLine($"Release manifest failed: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Queues a bug, crash or suggestion report built from a fresh health check, after checking
    /// kind, message and that feedback is enabled.
    /// </summary>
    private static int RunFeedbackEnqueue(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        // The kind is parsed case-insensitively, so "BUG" and "bug" both match. An absent option
        // fails and exits 10.
        if (!Enum.TryParse(ReadOption(args, "--kind", ""), true, out FeedbackReportKind kind))
        {
            error.WriteLine("Missing required option: --kind bug|crash|suggestion");
            return 10;
        }

        var message = ReadOption(args, "--message", "");
        if (string.IsNullOrWhiteSpace(message))
        {
            error.WriteLine("Missing required option: --message <text>");
            return 10;
        }

        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        // Disabled feedback is refused with exit 10 before the health check runs, so nothing is
        // collected.
        if (!config.Feedback.Enabled)
        {
            error.WriteLine("Feedback reporting is disabled in config.");
            return 10;
        }

        var result = RunCheck(args);
        var report = FeedbackPayloadBuilder.Build(
            kind,
            message,
            result.Snapshot,
            result.OverallStatus,
            config,
            platformProfile);
        var queuePath = ReadOption(args, "--queue", DefaultFeedbackQueuePath(platformProfile));
        FeedbackQueueStore.Enqueue(queuePath, report);
        // The pending count is read after enqueueing, so it includes the report just added.
        var pendingCount = FeedbackQueueStore.ReadPending(queuePath).Count;
        var enqueueResult = new
        {
            mode = "feedback-enqueue",
            externalEffects = true,
            queuePath,
            reportId = report.ReportId,
            kind = report.Kind,
            pendingCount
        };
        output.WriteLine(JsonSerializer.Serialize(enqueueResult, WatchdogJson.Options));
        return 0;
    }

    /// <summary>
    /// Summarises the feedback queue and prints the feedback config section. It works even when
    /// feedback is disabled and always exits 0.
    /// </summary>
    private static int RunFeedbackStatus(
        string[] args,
        TextWriter output,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        var queuePath = ReadOption(args, "--queue", DefaultFeedbackQueuePath(platformProfile));
        var entries = FeedbackQueueStore.ReadAll(queuePath);
        // Statuses are compared case-insensitively. failedPendingCount is the subset of pending
        // entries that have a non-blank LastError, so it never exceeds pendingCount.
        var statusResult = new
        {
            mode = "feedback-status",
            configPath,
            queuePath,
            config.Feedback,
            pendingCount = entries.Count(entry => string.Equals(entry.Status, "pending", StringComparison.OrdinalIgnoreCase)),
            sentCount = entries.Count(entry => string.Equals(entry.Status, "sent", StringComparison.OrdinalIgnoreCase)),
            failedPendingCount = entries.Count(entry =>
                string.Equals(entry.Status, "pending", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(entry.LastError))
        };
        output.WriteLine(JsonSerializer.Serialize(statusResult, WatchdogJson.Options));
        return 0;
    }

    /// <summary>
    /// Queues a CodexIssue report built from a runbook file, a report file or both, plus a fresh
    /// health check.
    /// </summary>
    private static int RunCodexErrorReportEnqueue(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var explicitRunbook = ReadOption(args, "--runbook", "");
        var explicitReport = ReadOption(args, "--report", "");
        // Blank paths are dropped and the rest trimmed, so either option alone is enough. With
        // neither given, the command exits 10.
        var sourcePaths = new[] { explicitRunbook, explicitReport }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .ToArray();
        if (sourcePaths.Length == 0)
        {
            error.WriteLine("Missing required option: --runbook <file> or --report <file>");
            return 10;
        }

        // Only the first missing file is named, in runbook-then-report order.
        var missing = sourcePaths.FirstOrDefault(path => !File.Exists(path));
        if (!string.IsNullOrWhiteSpace(missing))
        {
            error.WriteLine("Codex error report source not found: " + missing);
            return 10;
        }

        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        if (!config.Feedback.Enabled)
        {
            error.WriteLine("Feedback reporting is disabled in config.");
            return 10;
        }

        // The machine label defaults to the platform kind's name.
        var machine = ReadOption(args, "--machine", platformProfile.Kind.ToString());
        var codexErrorPackage = CodexErrorFeedbackBuilder.Build(machine, sourcePaths);
        var result = RunCheck(args);
        // The sanitized summary is used as the report message. The full package is then attached
        // to the built report, which replaces the report variable before it is queued.
        var report = FeedbackPayloadBuilder.Build(
            FeedbackReportKind.CodexIssue,
            codexErrorPackage.SanitizedSummary,
            result.Snapshot,
            result.OverallStatus,
            config,
            platformProfile);
        report = CodexErrorFeedbackBuilder.AttachToReport(report, codexErrorPackage);
        var queuePath = ReadOption(args, "--queue", DefaultFeedbackQueuePath(platformProfile));
        FeedbackQueueStore.Enqueue(queuePath, report);
        var pendingCount = FeedbackQueueStore.ReadPending(queuePath).Count;
        var enqueueResult = new
        {
            mode = "codex-error-report-enqueue",
            externalEffects = true,
            queuePath,
            reportId = report.ReportId,
            kind = report.Kind,
            codexErrorReport = report.CodexErrorReport,
            pendingCount
        };
        output.WriteLine(JsonSerializer.Serialize(enqueueResult, WatchdogJson.Options));
        return 0;
    }

    /// <summary>
    /// Sends every pending queued report to the feedback endpoint and prints the attempt, sent and
    /// failed counts.
    /// </summary>
    private static int RunFeedbackSend(
        string[] args,
        TextWriter output,
        TextWriter error,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var configPath = ReadOption(args, "--config", DefaultConfigPath(platformProfile));
        var config = ConfigStore.LoadOrCreate(configPath);
        if (!config.Feedback.Enabled)
        {
            error.WriteLine("Feedback reporting is disabled in config.");
            return 10;
        }

        var endpointOption = ReadOption(args, "--endpoint", "");
        // An endpoint override applies to this run only and is not saved to config.
        if (!string.IsNullOrWhiteSpace(endpointOption))
        {
            config = config with
            {
                Feedback = config.Feedback with { EndpointUrl = endpointOption }
            };
        }

        var queuePath = ReadOption(args, "--queue", DefaultFeedbackQueuePath(platformProfile));
        // The client has no base address, and the endpoint URL travels in the feedback settings
        // passed to the sender. The five-second timeout applies per request.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        var result = FeedbackSender.SendPendingAsync(queuePath, config.Feedback, httpClient).GetAwaiter().GetResult();
        var sendResult = new
        {
            mode = "feedback-send",
            queuePath,
            result.Attempted,
            result.Sent,
            result.Failed,
            result.EndpointUrl
        };
        output.WriteLine(JsonSerializer.Serialize(sendResult, WatchdogJson.Options));
        // Exit 4 when any report failed, even if others were sent.
        return result.Failed == 0 ? 0 : 4;
    }

    /// <summary>
    /// Prints an update check result, as JSON with the config path, feed and platform key, or as
    /// one "Decision: Reason" line. Both forms return 4 for UpdateError and
    /// UpdateVerificationFailed and 0 for every other decision.
    /// </summary>
    private static int WriteUpdateCheckResult(
        string[] args,
        TextWriter output,
        UpdateCheckResult result,
        string configPath,
        string feedUrl,
        CodexWatchdogPlatformProfile platformProfile)
    {
        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var wrapped = new
            {
                mode = "update-check",
                configPath,
                feedUrl,
                platform = UpdatePlatformKey(platformProfile),
                result.Decision,
                result.UpdateAvailable,
                result.Ignored,
                result.CurrentVersion,
                result.LatestVersion,
                result.ReleaseNotes,
                result.Mandatory,
                result.Reason,
                result.Asset
            };
            output.WriteLine(JsonSerializer.Serialize(wrapped, WatchdogJson.Options));
            return result.Decision == UpdateDecision.UpdateError ||
                   result.Decision == UpdateDecision.UpdateVerificationFailed
                ? 4
                : 0;
        }

        output.WriteLine($"{result.Decision}: {result.Reason}");
        return result.Decision == UpdateDecision.UpdateError ||
               result.Decision == UpdateDecision.UpdateVerificationFailed
            ? 4
            : 0;
    }

    /// <summary>
    /// Maps the platform kind to the manifest key. Both Windows kinds and any unlisted kind give
    /// "windows".
    /// </summary>
    private static string UpdatePlatformKey(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.Kind switch
        {
            CodexWatchdogPlatformKind.WindowsNative or CodexWatchdogPlatformKind.WindowsWithWslCompanion => "windows",
            CodexWatchdogPlatformKind.MacOsNative => "macos",
            CodexWatchdogPlatformKind.LinuxDesktop => "linux",
            CodexWatchdogPlatformKind.WslHostBridge => "wsl",
            _ => "windows"
        };
    }


    /// <summary>
    /// Writes a startup definition for running the monitor periodically, choosing the format from
    /// the platform. It prints the written path or paths, or a JSON summary.
    /// </summary>
    private static int RunStartupPlan(string[] args, TextWriter output, TextWriter error)
    {
        var outPath = ReadOption(args, "--out", "");
        if (string.IsNullOrWhiteSpace(outPath))
        {
            error.WriteLine("Missing required option: --out <install.ps1>");
            return 10;
        }

        // The interval defaults to 300 seconds; zero, negative or non-numeric values exit 10.
        if (!TryReadIntOption(args, "--interval-seconds", 300, out var intervalSeconds) || intervalSeconds <= 0)
        {
            error.WriteLine("Invalid option: --interval-seconds must be a positive integer");
            return 10;
        }

        var platformProfile = ResolvePlatformProfile(args);
        // The plan's dotnet path, CLI project path and history path default through the helpers
        // below, so a plan written on one machine names paths found on that machine.
        var plan = new StartupPlan(
            TaskName: ReadOption(args, "--task-name", "CodexWatchdogMonitor"),
            DotnetPath: ReadOption(args, "--dotnet", DefaultDotnetPath(platformProfile)),
            CliProjectPath: ReadOption(args, "--project", DefaultCliProjectPath()),
            HistoryPath: ReadOption(args, "--history", DefaultSnapshotHistoryPath(platformProfile)),
            IntervalSeconds: intervalSeconds);
        var startupKind = ResolveStartupKind(platformProfile);
        string? writtenPath = null;
        string? timerPath = null;
        if (startupKind == "SystemdUser" || startupKind == "SystemdUserWslBridge")
        {
            // Linux and WSL both get a systemd user service and timer pair.
            // ResolveSystemdOutputPaths decides where the two files go from the "--out" value.
            var units = StartupPlanWriter.WriteSystemdUser(plan);
            (writtenPath, timerPath) = ResolveSystemdOutputPaths(outPath, units);
            Directory.CreateDirectory(Path.GetDirectoryName(writtenPath) ?? outPath);
            File.WriteAllText(writtenPath, units.ServiceText);
            // The timer starts the service written beside it, whatever name "--out" gave the pair.
            File.WriteAllText(timerPath, StartupPlanWriter.WriteSystemdTimer(plan, Path.GetFileName(writtenPath)));
        }
        else
        {
            // macOS gets a launch agent, and every other platform gets a PowerShell script written
            // to "--out".
            var script = startupKind == "LaunchAgent"
                ? StartupPlanWriter.WriteLaunchAgent(plan)
                : StartupPlanWriter.WritePowerShell(plan);
            var outDirectory = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDirectory))
            {
                Directory.CreateDirectory(outDirectory);
            }
            File.WriteAllText(outPath, script);
        }

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            // For systemd, outPath in the JSON is the service file path, and the input "--out"
            // value, possibly a directory, is not reported. Otherwise servicePath and timerPath
            // are null.
            var planResult = new
            {
                outPath = writtenPath ?? outPath,
                servicePath = writtenPath,
                timerPath,
                plan.TaskName,
                startupKind,
                plan.IntervalSeconds,
                externalEffects = false
            };
            output.WriteLine(JsonSerializer.Serialize(planResult, WatchdogJson.Options));
            return 0;
        }

        // Text mode prints the single script path, or the service and timer paths on two lines.
        output.WriteLine(writtenPath is null
            ? outPath
            : writtenPath + Environment.NewLine + timerPath);
        return 0;
    }

    /// <summary>
    /// Chooses the startup format name for the platform kind; Windows and any unlisted kind get
    /// "ScheduledTask".
    /// </summary>
    private static string ResolveStartupKind(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.Kind switch
        {
            CodexWatchdogPlatformKind.MacOsNative => "LaunchAgent",
            CodexWatchdogPlatformKind.LinuxDesktop => "SystemdUser",
            CodexWatchdogPlatformKind.WslHostBridge => "SystemdUserWslBridge",
            _ => "ScheduledTask"
        };
    }

    /// <summary>
    /// Turns "--out" into a service and timer path pair. For "units/lcwd.service" the timer is
    /// "units/lcwd.timer", and for "units/lcwd.timer" the service is "units/lcwd.service". The
    /// extension check ignores case.
    /// </summary>
    private static (string ServicePath, string TimerPath) ResolveSystemdOutputPaths(
        string outputPath,
        SystemdUserUnitSet units)
    {
        var extension = Path.GetExtension(outputPath);
        if (string.Equals(extension, ".service", StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(outputPath) ?? "";
            var stem = Path.GetFileNameWithoutExtension(outputPath);
            return (outputPath, Path.Combine(directory, stem + ".timer"));
        }

        if (string.Equals(extension, ".timer", StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(outputPath) ?? "";
            var stem = Path.GetFileNameWithoutExtension(outputPath);
            return (Path.Combine(directory, stem + ".service"), outputPath);
        }

        // Any other value is treated as a directory that receives the unit set's own file names.
        return (
            Path.Combine(outputPath, units.ServiceFileName),
            Path.Combine(outputPath, units.TimerFileName));
    }


    /// <summary>
    /// Writes two fixed-name probe guidance markdown files into the "--out" directory, creating it
    /// if needed. A JSON summary reports externalEffects and executingShellCommands as false.
    /// </summary>
    private static int RunProbePlan(string[] args, TextWriter output, TextWriter error)
    {
        var outPath = ReadOption(args, "--out", "");
        if (string.IsNullOrWhiteSpace(outPath))
        {
            error.WriteLine("Missing required option: --out <directory>");
            return 10;
        }

        Directory.CreateDirectory(outPath);
        var agentsGuidancePath = Path.Combine(outPath, "AGENTS-CodexWatchdog-Probes.md");
        var sourceProbePath = Path.Combine(outPath, "codex-source-probe-manifest.md");
        File.WriteAllText(agentsGuidancePath, ProbePlanWriter.WriteAgentsGuidanceMarkdown());
        File.WriteAllText(sourceProbePath, ProbePlanWriter.WriteSourceProbeManifestMarkdown());

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var wrapped = new
            {
                mode = "probe-plan",
                outPath,
                agentsGuidancePath,
                sourceProbePath,
                externalEffects = false,
                executingShellCommands = false
            };
            output.WriteLine(JsonSerializer.Serialize(wrapped, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine(outPath);
        return 0;
    }

    /// <summary>
    /// Exports stored snapshot history for a day, week or month window to a file, as JSON or
    /// markdown.
    /// </summary>
    private static int RunExportData(string[] args, TextWriter output, TextWriter error)
    {
        // The period defaults to "day" and is parsed by the export builder; an unknown value exits
        // 10.
        if (!MonitoringDataExportBuilder.TryParsePeriod(ReadOption(args, "--period", "day"), out var period))
        {
            error.WriteLine("Invalid option: --period must be day, week, or month");
            return 10;
        }

        var outPath = ReadOption(args, "--out", "");
        if (string.IsNullOrWhiteSpace(outPath))
        {
            error.WriteLine("Missing required option: --out <data.json>");
            return 10;
        }

        // Only json, md and markdown are accepted here, each compared after trimming and
        // lowercasing.
        var format = ReadOption(args, "--format", "json").Trim().ToLowerInvariant();
        if (format is not ("json" or "md" or "markdown"))
        {
            error.WriteLine("Invalid option: --format must be json or md");
            return 10;
        }

        var historyPath = ReadOption(args, "--history", DefaultSnapshotHistoryPath(ResolvePlatformProfile(args)));
        // "--now" fixes the reference time for the window, which makes an export repeatable; an
        // unparseable value uses the current time.
        var now = ReadDateTimeOffsetOption(args, "--now", DateTimeOffset.Now);
        var historyEntries = SnapshotHistoryStore.ReadAll(historyPath);
        var timeZone = MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone();
        var export = MonitoringDataExportBuilder.Build(historyEntries, period, now, timeZone);
        var text = format == "json"
            ? MonitoringDataExportWriter.WriteJson(export)
            : MonitoringDataExportWriter.WriteMarkdown(export);
        var outDirectory = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrWhiteSpace(outDirectory))
        {
            Directory.CreateDirectory(outDirectory);
        }
        File.WriteAllText(outPath, text);

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            // "markdown" is reported as "md". The window start and exclusive end come from the
            // built export, not from the options.
            var exportResult = new
            {
                mode = "export-data",
                historyPath,
                outPath,
                period = export.Period,
                format = format == "markdown" ? "md" : format,
                entryCount = export.EntryCount,
                windowStart = export.WindowStart,
                windowEndExclusive = export.WindowEndExclusive
            };
            output.WriteLine(JsonSerializer.Serialize(exportResult, WatchdogJson.Options));
            return 0;
        }

        output.WriteLine(outPath);
        return 0;
    }

    /// <summary>
    /// Prints the newest stored snapshot entry and exits by its recorded status. It returns 4 when
    /// the history cannot be read or is empty.
    /// </summary>
    private static int RunHistoryLatest(string[] args, TextWriter output, TextWriter error)
    {
        var historyPath = ReadOption(args, "--history", DefaultSnapshotHistoryPath(ResolvePlatformProfile(args)));
        if (!SnapshotHistoryStore.TryReadLatest(historyPath, out var entry) || entry is null)
        {
            error.WriteLine($"No snapshot history found: {historyPath}");
            return 4;
        }

        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            output.WriteLine(JsonSerializer.Serialize(entry, WatchdogJson.Options));
            return ResolveExitCode(entry.OverallStatus);
        }

        output.WriteLine($"{entry.OverallStatus} {entry.SnapshotId} findings={entry.FindingCount} target={entry.TargetId}");
        return ResolveExitCode(entry.OverallStatus);
    }

    /// <summary>
    /// Runs a number of health checks, appends each as a history entry, and reports the latest one.
    /// </summary>
    private static int RunWatch(string[] args, TextWriter output, TextWriter error)
    {
        // One iteration is the default; at least one is required, which keeps entries non-empty
        // for the latest lookup below.
        if (!TryReadIntOption(args, "--iterations", 1, out var iterations) || iterations <= 0)
        {
            error.WriteLine("Invalid option: --iterations must be a positive integer");
            return 10;
        }

        if (!TryReadIntOption(args, "--interval-seconds", 60, out var intervalSeconds) || intervalSeconds < 0)
        {
            error.WriteLine("Invalid option: --interval-seconds must be zero or a positive integer");
            return 10;
        }

        var historyPath = ReadOption(args, "--history", DefaultSnapshotHistoryPath(ResolvePlatformProfile(args)));
        var targetId = BomRepairTargetPolicy.BuildTargetId(
            ReadDateOption(args, "--date", DateOnly.FromDateTime(DateTime.Now)));
        // Every entry in one run shares the same target id, built once from "--date" or today.
        var entries = new List<SnapshotHistoryEntry>(iterations);
        var exitCode = 0;

        for (var index = 0; index < iterations; index++)
        {
            var result = RunCheck(args);
            var entry = SnapshotHistoryEntry.FromSnapshot(result.Snapshot, result.OverallStatus, targetId);
            SnapshotHistoryStore.Append(historyPath, entry);
            entries.Add(entry);
            // The exit code is the worst status seen across all iterations, not just the last. OK,
            // WARN, OK returns 1.
            exitCode = Math.Max(exitCode, ResolveExitCode(result.OverallStatus));

            // Sleeps only between iterations, never after the last. Three iterations at 60 seconds
            // wait 120 seconds in all; an interval of 0 runs them back to back.
            if (index < iterations - 1 && intervalSeconds > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(intervalSeconds));
            }
        }

        var latest = entries[^1];
        if (args.Contains("--json", StringComparer.OrdinalIgnoreCase))
        {
            var watchResult = new
            {
                mode = "watch",
                historyPath,
                targetId,
                count = entries.Count,
                latestSnapshotId = latest.SnapshotId,
                latestStatus = latest.OverallStatus,
                latestFindingCount = latest.FindingCount
            };
            output.WriteLine(JsonSerializer.Serialize(watchResult, WatchdogJson.Options));
            return exitCode;
        }

        output.WriteLine($"LCwd watch: {entries.Count} snapshot(s) -> {historyPath}");
        return exitCode;
    }

    /// <summary>
    /// Starts the meter, waits for the given time and polls once, so the reported window covers the
    /// time between start and poll. With 0 ms the poll follows start immediately.
    /// </summary>
    private static LiveTokenMeterSnapshot RunLiveTokenWindow(LiveTokenMeter meter, int durationMs)
    {
        meter.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (durationMs > 0)
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(durationMs));
        }

        return meter.PollAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// True when any argument equals the flag, compared case-insensitively, wherever it appears on
    /// the line.
    /// </summary>
    private static bool HasFlag(string[] args, string optionName)
    {
        return args.Any(arg => string.Equals(arg, optionName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match of the option name. The loop
    /// stops one short of the end, so an option given as the last argument has no value and yields
    /// the fallback; a repeated option uses its first value.
    /// </summary>
    private static string ReadOption(string[] args, string optionName, string fallback)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], optionName, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return fallback;
    }

    /// <summary>
    /// An absent or unparseable date silently uses the fallback, so "--date 2x" behaves as if no
    /// date were given.
    /// </summary>
    private static DateOnly ReadDateOption(string[] args, string optionName, DateOnly fallback)
    {
        return DateOnly.TryParse(ReadOption(args, optionName, ""), out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Parses "--now" and similar options, falling back on any missing or unparseable value.
    /// </summary>
    private static DateTimeOffset ReadDateTimeOffsetOption(string[] args, string optionName, DateTimeOffset fallback)
    {
        return DateTimeOffset.TryParse(ReadOption(args, optionName, ""), out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Maps the three data export tool ids, compared case-insensitively, to their period. Any other
    /// id gives null, which marks it as not a data export tool.
    /// </summary>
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

    /// <summary>
    /// An absent or blank option yields the fallback and true. A present value must parse as an
    /// int: "abc" returns false, while "-5" parses and is left to the caller's range check.
    /// </summary>
    private static bool TryReadIntOption(string[] args, string optionName, int fallback, out int value)
    {
        var text = ReadOption(args, optionName, "");
        if (string.IsNullOrWhiteSpace(text))
        {
            value = fallback;
            return true;
        }

        return int.TryParse(text, out value);
    }

    /// <summary>
    /// Pairs a health check's snapshot with its overall status string, which ResolveExitCode maps
    /// to an exit code.
    /// </summary>
    private sealed record CheckResult(
        EvidenceSnapshot Snapshot,
        string OverallStatus);

    /// <summary>
    /// Builds options from args, then runs the health check with the process snapshot source for
    /// the options' platform.
    /// </summary>
    private static CheckResult RunCheck(string[] args)
    {
        var options = BuildHealthCheckOptions(args);
        var healthCheck = new HealthCheckRunner(
                PlatformProcessSnapshotSourceFactory.Create(
                    options.PlatformProfile ?? ResolvePlatformProfile(args)))
            .RunAsync(options, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        return new CheckResult(healthCheck.Snapshot, healthCheck.OverallStatus);
    }

    /// <summary>
    /// Collects health check settings from args, each with a platform default. Mode defaults to
    /// "quick", Codex home to the profile's path, and the project to the current directory.
    /// </summary>
    private static HealthCheckOptions BuildHealthCheckOptions(string[] args)
    {
        var platformProfile = ResolvePlatformProfile(args);
        var mode = ReadOption(args, "--mode", "quick");
        var codexHome = ReadOption(args, "--codex-home", platformProfile.CodexHomePath);
        var codexAppDataOverride = ReadOption(args, "--codex-appdata", "");
        // Without "--codex-appdata", the data directory is discovered from the profile's candidate
        // list.
        var codexAppData = string.IsNullOrWhiteSpace(codexAppDataOverride)
            ? CodexAppDataDiscovery.Discover(DefaultAppDataCandidates(platformProfile)).Path
            : codexAppDataOverride;
        var projectPath = ReadOption(args, "--project", Directory.GetCurrentDirectory());
        // "--wsl-bridge-dir" wins over "--bridge-dir". An empty result means no bridge directory
        // is passed to the health check.
        var wslBridgeDir = ReadOption(args, "--wsl-bridge-dir", ReadOption(args, "--bridge-dir", ""));

        return new HealthCheckOptions(
            mode,
            codexHome,
            codexAppData,
            projectPath,
            PlatformProfile: platformProfile,
            WslBridgeDirectory: wslBridgeDir);
    }

    /// <summary>
    /// Returns the probed profile for the running machine unless "--platform" names another. The
    /// override feeds the resolver synthetic probe input built from this user's folders.
    /// </summary>
    private static CodexWatchdogPlatformProfile ResolvePlatformProfile(string[] args)
    {
        var platformOverride = ReadOption(args, "--platform", "");
        if (string.IsNullOrWhiteSpace(platformOverride))
        {
            return CodexWatchdogPlatformResolver.Resolve();
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The override is trimmed and lowercased, so "MacOS" and " WSL " match. Windows input
        // carries the real environment, while macOS and Linux get an empty one. "wsl" sets the OS
        // to Linux with an environment that holds only a WSL_DISTRO_NAME entry. Unknown names fall
        // back to probing the machine.
        return platformOverride.Trim().ToLowerInvariant() switch
        {
            "windows" or "win" => CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
                OsKind: PlatformOsKind.Windows,
                UserProfilePath: userProfile,
                RoamingAppDataPath: roamingAppData,
                LocalAppDataPath: localAppData,
                EnvironmentVariables: CurrentEnvironmentVariables())),
            "mac" or "osx" or "macos" or "darwin" => CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
                OsKind: PlatformOsKind.MacOs,
                UserProfilePath: userProfile,
                RoamingAppDataPath: "",
                LocalAppDataPath: "",
                EnvironmentVariables: new Dictionary<string, string>())),
            "wsl" => CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
                OsKind: PlatformOsKind.Linux,
                UserProfilePath: userProfile,
                RoamingAppDataPath: "",
                LocalAppDataPath: "",
                EnvironmentVariables: new Dictionary<string, string>
                {
                    ["WSL_DISTRO_NAME"] = "CodexWatchdog"
                })),
            "linux" => CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
                OsKind: PlatformOsKind.Linux,
                UserProfilePath: userProfile,
                RoamingAppDataPath: "",
                LocalAppDataPath: "",
                EnvironmentVariables: new Dictionary<string, string>())),
            _ => CodexWatchdogPlatformResolver.Resolve()
        };
    }

    /// <summary>
    /// Copies the process environment into a string dictionary, turning a null key or value into an
    /// empty string.
    /// </summary>
    private static Dictionary<string, string> CurrentEnvironmentVariables()
    {
        return Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(
                entry => entry.Key.ToString() ?? "",
                entry => entry.Value?.ToString() ?? "");
    }

    /// <summary>
    /// Fixed uppercase wire names for collector status; any value outside the six listed becomes
    /// "UNKNOWN".
    /// </summary>
    private static string ToWireStatus(CollectorStatus status)
    {
        return status switch
        {
            CollectorStatus.Ok => "OK",
            CollectorStatus.Partial => "PARTIAL",
            CollectorStatus.Stale => "STALE",
            CollectorStatus.Blocked => "BLOCKED",
            CollectorStatus.Missing => "MISSING",
            CollectorStatus.Error => "ERROR",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Warning is sent as "WARN", matching the overall status word. Any unlisted severity is
    /// reported as "INFO".
    /// </summary>
    private static string ToWireSeverity(FindingSeverity severity)
    {
        return severity switch
        {
            FindingSeverity.Info => "INFO",
            FindingSeverity.Warning => "WARN",
            FindingSeverity.Critical => "CRITICAL",
            _ => "INFO"
        };
    }

    /// <summary>
    /// Maps the overall status word to an exit code by exact, case-sensitive match. Any other text,
    /// including "ok", gives 4.
    /// </summary>
    private static int ResolveExitCode(string overallStatus)
    {
        return overallStatus switch
        {
            "OK" => 0,
            "WARN" => 1,
            "DEGRADED" => 2,
            "CRITICAL" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Returns the profile's Codex data directory candidates as an array for the discovery call.
    /// </summary>
    private static string[] DefaultAppDataCandidates(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.CodexAppDataCandidates.ToArray();
    }

    private static string DefaultConfigPath(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.ConfigPath;
    }

    private static string DefaultCodexSessionsPath(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.CodexSessionsPath;
    }

    private static string DefaultSnapshotHistoryPath(CodexWatchdogPlatformProfile platformProfile)
    {
        return platformProfile.SnapshotHistoryPath;
    }

    /// <summary>
    /// Places feedback-queue.jsonl beside the config file. When the config path has no directory
    /// part, the queue is relative to the current directory.
    /// </summary>
    private static string DefaultFeedbackQueuePath(CodexWatchdogPlatformProfile platformProfile)
    {
        var directory = Path.GetDirectoryName(platformProfile.ConfigPath);
        return string.IsNullOrWhiteSpace(directory)
            ? "feedback-queue.jsonl"
            : Path.Combine(directory, "feedback-queue.jsonl");
    }

    /// <summary>
    /// Places bom-method-library.json beside the config file, or relative to the current directory
    /// when the config path has no directory part.
    /// </summary>
    private static string DefaultRepairMethodCachePath(string configPath)
    {
        var directory = Path.GetDirectoryName(configPath);
        return string.IsNullOrWhiteSpace(directory)
            ? "bom-method-library.json"
            : Path.Combine(directory, "bom-method-library.json");
    }

    /// <summary>
    /// Deserialization target for action-plan input, holding the list of tool requests read from
    /// the JSON file.
    /// </summary>
    private sealed record ToolRequestDocument(
        IReadOnlyList<ToolRequest> ToolRequests);

    /// <summary>
    /// Returns the Free entitlement for any arguments; the value passed with "--entitlement" does
    /// not change the result.
    /// </summary>
    private static ProductEntitlement ResolveEntitlement(string[] args)
    {
        ReadOption(args, "--entitlement", "free");
        return ProductEntitlement.Free;
    }

    /// <summary>
    /// macOS, Linux and WSL look for ~/.dotnet/dotnet, with separators forced to forward slashes.
    /// Other kinds, and a null profile, look for ~/.dotnet/dotnet.exe. When the file is absent, the
    /// plain "dotnet" command name is returned.
    /// </summary>
    private static string DefaultDotnetPath(CodexWatchdogPlatformProfile? platformProfile = null)
    {
        if (platformProfile?.Kind is CodexWatchdogPlatformKind.MacOsNative or
            CodexWatchdogPlatformKind.LinuxDesktop or
            CodexWatchdogPlatformKind.WslHostBridge)
        {
            var unixDotnetPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".dotnet",
                    "dotnet")
                .Replace('\\', '/');
            return File.Exists(unixDotnetPath)
                ? unixDotnetPath
                : "dotnet";
        }

        var dotnetPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".dotnet",
            "dotnet.exe");
        return File.Exists(dotnetPath)
            ? dotnetPath
            : "dotnet";
    }

    /// <summary>
    /// Walks up from the current directory to the root, returning the first
    /// src/CodexWatchdog.Cli/CodexWatchdog.Cli.csproj that exists. If none is found, the relative
    /// path is returned, which is resolved wherever the plan later runs.
    /// </summary>
    private static string DefaultCliProjectPath()
    {
        var currentDirectory = new DirectoryInfo(Environment.CurrentDirectory);
        for (var directory = currentDirectory; directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "src", "CodexWatchdog.Cli", "CodexWatchdog.Cli.csproj");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine("src", "CodexWatchdog.Cli", "CodexWatchdog.Cli.csproj");
    }
}
