/*
 * Captures whether the running OS is Windows, plus its version and architecture, reading them from
 * the runtime afresh on every Observe call.
 */
using CodexWatchdog.Core;
using System;
using System.Runtime.InteropServices;

namespace CodexWatchdog.Platform.Windows;

public sealed class WindowsChatGptDesktopHostEnvironment : IChatGptDesktopHostEnvironment
{
    public ChatGptDesktopHostObservation Observe()
    {
        return new ChatGptDesktopHostObservation(
            IsWindows: OperatingSystem.IsWindows(),
            OsVersion: Environment.OSVersion.Version,
            Architecture: RuntimeInformation.OSArchitecture);
    }
}
