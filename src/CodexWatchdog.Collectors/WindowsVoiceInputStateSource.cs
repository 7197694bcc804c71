using CodexWatchdog.Core;
using Microsoft.Win32;

namespace CodexWatchdog.Collectors;

public sealed class WindowsVoiceInputStateSource : IVoiceInputStateSource
{
    private const string MicrophoneConsentPath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    private const string DesktopMicrophoneConsentPath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged";
    private const string CaptureDevicesPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture";

    private readonly bool _includePackageManifest;

    public WindowsVoiceInputStateSource(bool includePackageManifest = false)
    {
        _includePackageManifest = includePackageManifest;
    }

    public CodexVoiceInputEvidence Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return CodexVoiceInputEvidence.Unsupported("Voice input diagnostics currently check Windows ChatGPT Desktop microphone metadata.");
        }

        var global = ReadConsentValue(MicrophoneConsentPath);
        var desktop = ReadConsentValue(DesktopMicrophoneConsentPath);
        var (captureCount, activeCaptureCount) = CountCaptureDevices();
        var codexPackage = CodexPackageVoiceInfo.Unknown(_includePackageManifest
            ? "ChatGPT Desktop package identity is not verified; legacy Codex package fallback is disabled."
            : "Package manifest checks are unavailable until the ChatGPT Desktop package identity is verified.");
        var codexUserState = ReadCodexUserVoiceInputState();
        return new CodexVoiceInputEvidence(
            IsSupportedPlatform: true,
            GlobalMicrophoneAccess: global,
            DesktopAppMicrophoneAccess: desktop,
            CaptureDeviceCount: captureCount,
            ActiveCaptureDeviceCount: activeCaptureCount,
            SuggestedCause: ResolveSuggestedCause(global, desktop, "Unknown", captureCount, activeCaptureCount, codexPackage.MicrophoneCapability, codexUserState),
            PrivacyBoundary: "system microphone metadata only",
            CodexAppMicrophoneAccess: "Unknown",
            CodexAppLastMicrophoneUsedAt: "Unknown",
            CodexPackageName: codexPackage.PackageName,
            CodexPackageVersion: codexPackage.PackageVersion,
            CodexPackageInstalledAt: codexPackage.PackageInstalledAt,
            CodexPackageMicrophoneCapability: codexPackage.MicrophoneCapability,
            CodexPackageCapabilitySummary: codexPackage.CapabilitySummary,
            RecommendedFix: ResolveRecommendedFix(global, desktop, "Unknown", captureCount, activeCaptureCount, codexPackage.MicrophoneCapability, codexUserState),
            LegacyDictationBinding: codexUserState.LegacyDictationBinding,
            GlobalDictationHoldBinding: codexUserState.GlobalDictationHoldBinding,
            GlobalDictationToggleBinding: codexUserState.GlobalDictationToggleBinding,
            GlobalDictationConfiguredHotkey: codexUserState.GlobalDictationConfiguredHotkey,
            GlobalDictationConfiguredToggleHotkey: codexUserState.GlobalDictationConfiguredToggleHotkey,
            GlobalDictationKeepVisible: codexUserState.GlobalDictationKeepVisible,
            VoiceInputVisibilityState: codexUserState.VisibilityState,
            VisibilityRepairPlan: codexUserState.RepairPlan);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ReadConsentValue(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        var value = key?.GetValue("Value")?.ToString();
        return string.IsNullOrEmpty(value) ? "Unknown" : value;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ReadConsentFileTime(string path, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        var value = key?.GetValue(valueName);
        long fileTime = value switch
        {
            long longValue => longValue,
            int intValue => intValue,
            string text when long.TryParse(text, out var parsed) => parsed,
            _ => 0,
        };

        if (fileTime <= 0)
        {
            return "Unknown";
        }

        try
        {
            return DateTimeOffset.FromFileTime(fileTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Unknown";
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (int Total, int Active) CountCaptureDevices()
    {
        using var key = Registry.LocalMachine.OpenSubKey(CaptureDevicesPath);
        if (key is null)
        {
            return (-1, -1);
        }

        var total = 0;
        var active = 0;
        foreach (var childName in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(childName);
            if (child is null)
            {
                continue;
            }

            total++;
            if (child.GetValue("DeviceState") is int state && state == 0x00000001)
            {
                active++;
            }
        }

        return (total, active);
    }

    private static string ResolveSuggestedCause(
        string global,
        string desktop,
        string codexApp,
        int captureCount,
        int activeCaptureCount,
        string codexPackageMicrophoneCapability,
        CodexUserVoiceInputState userState)
    {
        if (userState.HasLegacyOnlyBinding)
        {
            return "Codex voice input is available, but the visible global dictation entry is hidden because only the legacy composer.startDictation binding is configured.";
        }

        if (userState.NeedsVisibilityShortcut)
        {
            if (string.Equals(userState.VisibilityState, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return userState.RepairPlan;
            }

            return "Codex global dictation is supported, but no current globalDictationHold/globalDictationToggle shortcut is configured, so the visible entry stays hidden.";
        }

        if (IsCapabilityAbsent(codexPackageMicrophoneCapability))
        {
            return "Current ChatGPT Desktop package does not declare microphone capability; if the global dictation shortcut is already configured, the remaining issue may be app version or rollout.";
        }

        if (IsDenied(global) || IsDenied(desktop) || IsDenied(codexApp))
        {
            return "Windows microphone privacy may be blocking the Codex microphone entry.";
        }

        if (captureCount >= 0 && activeCaptureCount == 0)
        {
            return "No active recording input device was found.";
        }

        return "Microphone metadata does not show a local system block; check Codex window width, app version, feature rollout, and restart state.";
    }

    private static string ResolveRecommendedFix(
        string global,
        string desktop,
        string codexApp,
        int captureCount,
        int activeCaptureCount,
        string codexPackageMicrophoneCapability,
        CodexUserVoiceInputState userState)
    {
        if (userState.HasLegacyOnlyBinding || userState.NeedsVisibilityShortcut)
        {
            return userState.RepairPlan;
        }

        if (IsCapabilityAbsent(codexPackageMicrophoneCapability))
        {
            return "Update, reinstall, or roll back ChatGPT Desktop to a package that declares microphone capability; do not edit the installed package manifest.";
        }

        if (IsDenied(global) || IsDenied(desktop) || IsDenied(codexApp))
        {
            return "Open Windows Settings -> Privacy & security -> Microphone and allow microphone access for Windows, desktop apps, and Codex.";
        }

        if (captureCount >= 0 && activeCaptureCount == 0)
        {
            return "Open Windows Settings -> System -> Sound -> Input and enable or select an active recording device.";
        }

        return "Restart ChatGPT Desktop, keep the composer wide enough, then check whether the voice input feature is controlled by the current rollout.";
    }

    private static CodexUserVoiceInputState ReadCodexUserVoiceInputState()
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var codexHome = Path.Combine(home, ".codex");
            var keybindingsPath = Path.Combine(codexHome, "keybindings.json");
            var globalStatePath = Path.Combine(codexHome, ".codex-global-state.json");

            var legacyBinding = "Absent";
            var keybindingHold = "Absent";
            var keybindingToggle = "Absent";
            if (File.Exists(keybindingsPath))
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(keybindingsPath));
                if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in document.RootElement.EnumerateArray())
                    {
                        var command = ReadStringProperty(item, "command");
                        var key = ReadStringProperty(item, "key");
                        if (string.Equals(command, "composer.startDictation", StringComparison.OrdinalIgnoreCase))
                        {
                            legacyBinding = FormatBinding(key);
                        }
                        else if (string.Equals(command, "globalDictationHold", StringComparison.OrdinalIgnoreCase))
                        {
                            keybindingHold = FormatBinding(key);
                        }
                        else if (string.Equals(command, "globalDictationToggle", StringComparison.OrdinalIgnoreCase))
                        {
                            keybindingToggle = FormatBinding(key);
                        }
                    }
                }
            }

            var globalStateHold = "Absent";
            var globalStateToggle = "Absent";
            var keepVisible = "False";
            if (File.Exists(globalStatePath))
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(globalStatePath));
                if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    globalStateHold = FormatBinding(ReadStringProperty(document.RootElement, "globalDictationHotkey"));
                    globalStateToggle = FormatBinding(ReadStringProperty(document.RootElement, "globalDictationToggleHotkey"));
                    keepVisible = ReadBoolProperty(document.RootElement, "global-dictation-keep-visible");
                }
            }

            return CodexUserVoiceInputState.Create(
                legacyBinding,
                keybindingHold,
                keybindingToggle,
                globalStateHold,
                globalStateToggle,
                keepVisible);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.SecurityException)
        {
            return CodexUserVoiceInputState.Unknown($"Codex voice input shortcut metadata could not be read ({ex.GetType().Name}).");
        }
    }

    private static string? ReadStringProperty(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => value.GetString(),
            System.Text.Json.JsonValueKind.Null => null,
            _ => value.ToString(),
        };
    }

    private static string ReadBoolProperty(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return "False";
        }

        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => "True",
            System.Text.Json.JsonValueKind.False => "False",
            System.Text.Json.JsonValueKind.String when string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) => "True",
            _ => "False",
        };
    }

    private static string FormatBinding(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Absent" : value.Trim();
    }

    private static bool IsDenied(string value)
        => string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Denied", StringComparison.OrdinalIgnoreCase);

    private static bool IsCapabilityAbsent(string value)
        => string.Equals(value, "Absent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Missing", StringComparison.OrdinalIgnoreCase);

    private sealed record CodexPackageVoiceInfo(
        string PackageName,
        string PackageVersion,
        string PackageInstalledAt,
        string MicrophoneCapability,
        string CapabilitySummary)
    {
        public static CodexPackageVoiceInfo Unknown(string reason)
            => new("Unknown", "Unknown", "Unknown", "Unknown", reason);
    }

    private sealed record CodexUserVoiceInputState(
        string LegacyDictationBinding,
        string GlobalDictationHoldBinding,
        string GlobalDictationToggleBinding,
        string GlobalDictationConfiguredHotkey,
        string GlobalDictationConfiguredToggleHotkey,
        string GlobalDictationKeepVisible,
        string VisibilityState,
        string RepairPlan)
    {
        public bool HasLegacyOnlyBinding =>
            IsPresent(LegacyDictationBinding)
            && !IsPresent(GlobalDictationHoldBinding)
            && !IsPresent(GlobalDictationToggleBinding)
            && !IsPresent(GlobalDictationConfiguredHotkey)
            && !IsPresent(GlobalDictationConfiguredToggleHotkey);

        public bool NeedsVisibilityShortcut =>
            !IsPresent(GlobalDictationHoldBinding)
            && !IsPresent(GlobalDictationToggleBinding)
            && !IsPresent(GlobalDictationConfiguredHotkey)
            && !IsPresent(GlobalDictationConfiguredToggleHotkey);

        public static CodexUserVoiceInputState Create(
            string legacyBinding,
            string holdBinding,
            string toggleBinding,
            string configuredHotkey,
            string configuredToggleHotkey,
            string keepVisible)
        {
            var hasGlobal = IsPresent(holdBinding)
                || IsPresent(toggleBinding)
                || IsPresent(configuredHotkey)
                || IsPresent(configuredToggleHotkey);
            var state = hasGlobal
                ? (string.Equals(keepVisible, "True", StringComparison.OrdinalIgnoreCase) ? "VisibleReady" : "ConfiguredButHidden")
                : IsPresent(legacyBinding)
                    ? "HiddenLegacyBinding"
                    : "HiddenNoGlobalDictationShortcut";
            var plan = hasGlobal
                ? "Set global dictation keep-visible to true, then restart ChatGPT Desktop if the floating dictation entry does not appear."
                : "Back up .codex keybindings/global-state, add globalDictationHold=Ctrl+Alt+M, set global-dictation-keep-visible=true, and restart ChatGPT Desktop if the visible entry does not appear immediately.";
            return new CodexUserVoiceInputState(
                legacyBinding,
                holdBinding,
                toggleBinding,
                configuredHotkey,
                configuredToggleHotkey,
                keepVisible,
                state,
                plan);
        }

        public static CodexUserVoiceInputState Unknown(string reason)
            => new("Unknown", "Unknown", "Unknown", "Unknown", "Unknown", "Unknown", "Unknown", reason);

        private static bool IsPresent(string value)
            => !string.IsNullOrWhiteSpace(value)
                && !string.Equals(value, "Absent", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase);
    }
}
