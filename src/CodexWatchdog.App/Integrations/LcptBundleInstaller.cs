/*
 * Installs a release by running the bundle's own Python installer. The version goes into a folder
 * under the installation root, with a shared data folder beside it. It returns false without
 * running anything if either folder already exists. It returns true only when the installer exits
 * with status 0 and its JSON reply names the expected product and a completed install.
 */
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptBundleInstaller : ILcptBundleInstaller
{
    private readonly string _root;

    public LcptBundleInstaller(string installationRoot)
    {
        _root = installationRoot;
    }

    public async Task<bool> InstallAsync(
        string bundleRoot,
        LcptRelease release,
        CancellationToken ct)
    {
        // Paths are normalized to absolute form. For example, root C:\W and version 1.2.0 give
        // C:\W\versions\1.2.0.
        var prefix = Path.GetFullPath(Path.Combine(
            _root, "versions", release.Version));
        var data = Path.GetFullPath(Path.Combine(_root, "data"));
        LcptInstallWorkflow.RejectExistingLinks(prefix);
        LcptInstallWorkflow.RejectExistingLinks(data);
        // An existing version folder or data folder means the installer only ever runs into fresh
        // directories.
        if (Directory.Exists(prefix) || Directory.Exists(data))
        {
            return false;
        }
        var start = LcptBridgeProcess.StartInfo(
            Path.Combine(bundleRoot, "bootstrap", "python.exe"), bundleRoot);
        // Each argument goes into ArgumentList separately, so paths with spaces need no manual
        // quoting. The -I and -B flags run Python isolated and without writing bytecode files.
        foreach (var argument in new[]
        {
            "-I",
            "-B",
            Path.Combine(bundleRoot, "installer.py"),
            "install",
            "--package",
            Path.Combine(bundleRoot, "payload.lcpkg"),
            "--sha256",
            release.PayloadSha256.ToLowerInvariant(),
            "--prefix",
            prefix,
            "--data-root",
            data,
        })
        {
            start.ArgumentList.Add(argument);
        }
        (int status, string output) = await LcptBridgeProcess.RunAsync(
            start,
            "",
            TimeSpan.FromMinutes(5),
            ct,
            65536);
        if (status != 0)
        {
            return false;
        }
        // Parse and GetProperty throw on output that is not JSON or lacks either key, so a
        // malformed reply raises an exception rather than returning false.
        using var document = JsonDocument.Parse(output);
        return document.RootElement.GetProperty("product").GetString()
                == "LCopilot"
            && document.RootElement.GetProperty("status").GetString()
                == "install_complete";
    }
}
