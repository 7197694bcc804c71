/*
 * Builds the voice-input controller and secret store for the running platform. On Windows these
 * are the NAudio recorder, the clipboard sink and the DPAPI store under
 * LocalApplicationData\CodexWatchdog, with the shared Gateway passed for three constructor
 * arguments. Elsewhere every part is an Unsupported implementation, and the system temp folder is
 * used.
 */
using System.Net.Http;
using System.Text.Json;

namespace CodexWatchdog.App.VoiceInput;

public static class VoiceInputServices
{
    public static VoiceInputController CreateDefaultController()
    {
        if (!OperatingSystem.IsWindows())
        {
            return CreateUnsupportedController();
        }

        return CreateWindowsDefaultController();
    }

    public static IVoiceInputSecretStore CreateDefaultSecretStore()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new UnsupportedVoiceInputSecretStore();
        }

        return CreateWindowsDefaultSecretStore();
    }

    /// <summary>
    /// The platform attribute lets the Windows-only types be used here, since this method runs only
    /// after OperatingSystem.IsWindows returns true.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static VoiceInputController CreateWindowsDefaultController()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var temporaryDirectory = Path.Combine(localAppData, "CodexWatchdog", "voice-input");
        var gateway = Gateway;
        return new VoiceInputController(
            new NAudioVoiceInputRecorder(),
            gateway,
            new WindowsClipboardTextSink(),
            new DpapiVoiceInputSecretStore(Path.Combine(localAppData, "CodexWatchdog", "secrets")),
            temporaryDirectory,
            gateway,
            gateway);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IVoiceInputSecretStore CreateWindowsDefaultSecretStore()
    {
        // This is the same secrets folder the controller's store uses, so a credential saved
        // through one can be read through the other.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new DpapiVoiceInputSecretStore(Path.Combine(localAppData, "CodexWatchdog", "secrets"));
    }

    private static VoiceInputController CreateUnsupportedController()
    {
        return new VoiceInputController(
            new UnsupportedVoiceInputRecorder(),
            new UnsupportedVoiceInputTranscriber(),
            new UnsupportedVoiceInputTextSink(),
            new UnsupportedVoiceInputSecretStore(),
            Path.GetTempPath());
    }

    /// <summary>
    /// Created once with the type and shared for the process lifetime; every Windows controller
    /// gets this same instance.
    /// </summary>
    public static ValleliaVoiceGateway Gateway { get; } = new ValleliaVoiceGateway(ValleliaVoiceGateway.CreateHttpClient());
}
