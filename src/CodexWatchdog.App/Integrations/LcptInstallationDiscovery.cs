using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// What an installed LCpt leaves behind for LCwd: its launcher (host control and panel-bridge),
/// the installed version folder, and the key the panel bridge must echo in its handshake.
/// </summary>
public sealed record LcptRegistration(string LauncherPath, string InstallDir, string RendezvousKey);

/// <summary>
/// A registration that passed validation: the version folder holding manifest.json, and the
/// installation's own Python that runs the one-shot host_config module.
/// </summary>
public sealed record LcptInstallation(string Root, string Python);

/// <summary>
/// The installer registers an installation by writing registration.json (snake_case) into the
/// LCpt root, %LOCALAPPDATA%/GarveNia/LCpt, the folder LcptBundleInstaller installs under.
/// No file means LCpt is not installed.
/// </summary>
public static class LcptInstallationDiscovery
{
    public static string RegistrationPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarveNia", "LCpt", "registration.json");

    public static LcptRegistration? ReadRegistration() => ReadRegistration(RegistrationPath);

    public static LcptRegistration? ReadRegistration(string path)
    {
        if (!File.Exists(path)) return null;
        var registration = JsonSerializer.Deserialize<LcptRegistration>(File.ReadAllBytes(path), WatchdogJson.Options);
        // A registration missing any of its three values is as good as none.
        return registration is { LauncherPath.Length: > 0, InstallDir.Length: > 0, RendezvousKey.Length: > 0 }
            ? registration : null;
    }

    /// <summary>
    /// The launcher and the version folder must both exist; the Python lives in the version
    /// folder's python/ subfolder (python.exe on Windows).
    /// </summary>
    public static LcptInstallation Validate(LcptRegistration registration)
    {
        if (!Path.IsPathFullyQualified(registration.LauncherPath) || !Path.IsPathFullyQualified(registration.InstallDir))
            throw new InvalidDataException("LCpt registration paths must be absolute.");
        var root = Path.GetFullPath(registration.InstallDir);
        var python = Path.Combine(root, "python", OperatingSystem.IsWindows() ? "python.exe" : "python");
        if (!File.Exists(registration.LauncherPath) || !File.Exists(Path.Combine(root, "manifest.json")) || !File.Exists(python))
            throw new FileNotFoundException("LCpt installation is incomplete.", root);
        return new LcptInstallation(root, python);
    }
}
