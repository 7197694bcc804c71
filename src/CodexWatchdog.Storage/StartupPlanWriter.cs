using System.Security;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed record SystemdUserUnitSet(
    string ServiceText,
    string ServiceFileName,
    string TimerFileName);

/// <summary>
/// Renders the scheduler files that run one monitor pass ("watch --iterations 1" appending to the
/// history file) every IntervalSeconds: a systemd user service and timer, a launchd agent, or a
/// PowerShell script that registers a scheduled task. Only text is produced; nothing is installed.
/// </summary>
public static class StartupPlanWriter
{
    public static SystemdUserUnitSet WriteSystemdUser(StartupPlan plan)
    {
        var command = string.Join(" ", Arguments(plan).Prepend(plan.DotnetPath).Select(QuoteSystemd));
        var service = $"""
            [Unit]
            Description={plan.TaskName}: one LCwd monitor pass

            [Service]
            Type=oneshot
            ExecStart={command}

            """;
        return new SystemdUserUnitSet(service, plan.TaskName + ".service", plan.TaskName + ".timer");
    }

    /// <summary>The timer that starts the named service file every IntervalSeconds.</summary>
    public static string WriteSystemdTimer(StartupPlan plan, string serviceFileName)
    {
        return $"""
            [Unit]
            Description={plan.TaskName}: run the LCwd monitor every {plan.IntervalSeconds} seconds

            [Timer]
            OnBootSec={plan.IntervalSeconds}s
            OnUnitActiveSec={plan.IntervalSeconds}s
            Unit={serviceFileName}

            [Install]
            WantedBy=timers.target

            """;
    }

    public static string WriteLaunchAgent(StartupPlan plan)
    {
        var arguments = string.Concat(Arguments(plan).Prepend(plan.DotnetPath)
            .Select(argument => $"    <string>{SecurityElement.Escape(argument)}</string>\n"));
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
            <plist version="1.0">
            <dict>
              <key>Label</key>
              <string>{SecurityElement.Escape(plan.TaskName)}</string>
              <key>ProgramArguments</key>
              <array>
            {arguments}  </array>
              <key>StartInterval</key>
              <integer>{plan.IntervalSeconds}</integer>
              <key>RunAtLoad</key>
              <true/>
            </dict>
            </plist>

            """;
    }

    public static string WritePowerShell(StartupPlan plan)
    {
        var argumentLine = string.Join(" ", Arguments(plan).Select(argument => argument.Contains(' ') ? $"\"{argument}\"" : argument));
        return $"""
            # Registers the {plan.TaskName} scheduled task: one LCwd monitor pass every {plan.IntervalSeconds} seconds.
            $action = New-ScheduledTaskAction -Execute {QuotePowerShell(plan.DotnetPath)} -Argument {QuotePowerShell(argumentLine)}
            $trigger = New-ScheduledTaskTrigger -Once -At (Get-Date) -RepetitionInterval (New-TimeSpan -Seconds {plan.IntervalSeconds})
            Register-ScheduledTask -TaskName {QuotePowerShell(plan.TaskName)} -Action $action -Trigger $trigger -Force

            """;
    }

    private static IEnumerable<string> Arguments(StartupPlan plan) =>
        ["run", "--project", plan.CliProjectPath, "--", "watch", "--iterations", "1", "--history", plan.HistoryPath];

    private static string QuoteSystemd(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("%", "%%") + "\"";

    private static string QuotePowerShell(string value) => "'" + value.Replace("'", "''") + "'";
}
