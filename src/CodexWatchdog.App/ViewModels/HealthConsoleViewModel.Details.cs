/*
 * Builds the display text and colors for a health console: localized finding details, code-index
 * status, voice-setting labels and collector and finding rows. Most labels pick Chinese or English
 * by checking whether ResolvedLanguage is "zh". A default project folder is found by walking up
 * from the working directory. The voice polish toggle is saved and change notices are raised
 * whenever it flips. A guarded async check fills the speech-model list and status, and the two row
 * records turn status strings into brush pairs for the grids.
 */
using System.ComponentModel;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Collectors;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Storage;
using CodexWatchdog.App.VoiceInput;
using Avalonia.Threading;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Known finding ids map to short localized details. Any other id falls back to
    /// WidgetFindingsText, so a new id shows that generic text until it is added here.
    /// </summary>
    private string ResolveFindingDetail(string findingId)
    {
        var zh = ResolvedLanguage == "zh";
        return findingId switch
        {
            "F_SESSION_VISIBILITY_INDEX_GAP" => zh ? "JSONL 与 SQLite 不一致" : "JSONL and SQLite differ",
            "F_SESSION_PROVIDER_INDEX_DRIFT" => zh ? "thread/read 可读，resume 可能失败" : "thread/read works; resume may fail",
            "F_SESSION_BLOAT" => zh ? "会话过大，可能拖慢施工" : "Large session may slow work",
            "F_CYBERSECURITY_POLICY_PAUSE" => zh ? "需确认授权和防御范围" : "Clarify authorized defensive scope",
            _ => WidgetFindingsText
        };
    }

    /// <summary>
    /// Null or whitespace input gives an empty string. Otherwise line breaks become spaces and the
    /// result is trimmed and capped at 120 characters. For example, a 200-character value keeps its
    /// first 117 characters plus "..." for exactly 120.
    /// </summary>
    private static string ShortenPreview(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var normalized = value.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= 120
            ? normalized
            : normalized[..117] + "...";
    }

    /// <summary>
    /// An unavailable tool always gives the fallback text. A Source of exactly "project" is
    /// reported as a project index, and any other source shows the tool name.
    /// </summary>
    private static string ResolveLowTokenCodeGraphStatusText(CodeGraphToolStatus status)
    {
        if (!status.IsAvailable)
        {
            return "Fallback: rg + context map";
        }

        return status.Source == "project" ? "Project index detected" : $"Detected: {status.ToolName}";
    }

    /// <summary>
    /// The checks run in order: availability first, then whether an index exists. So a missing tool
    /// never reaches the index advice.
    /// </summary>
    private static string ResolveLowTokenCodeGraphDetailText(CodeGraphToolStatus status)
    {
        if (!status.IsAvailable)
        {
            return "Use metadata pack, project memory, rg search, and targeted reads.";
        }

        if (!status.HasProjectIndex)
        {
            return "CodeGraph tool is available; build or refresh an index before large-project work.";
        }

        return "Prefer CodeGraph queries, then verify with focused reads.";
    }

    private static string ResolveDefaultProjectPath()
        => TryResolveDefaultProjectRoot() ?? Environment.CurrentDirectory;

    /// <summary>
    /// Starting at the working directory, each parent is checked in turn, and the first folder
    /// holding a .slnx or .sln file or a src subfolder is returned. Past the filesystem root the
    /// result is null, so ResolveDefaultProjectPath falls back to the working directory. For
    /// example, from repo/bin/Debug, where neither bin/Debug nor bin qualifies, repo is returned if
    /// it has a src folder.
    /// </summary>
    private static string? TryResolveDefaultProjectRoot()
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

        return null;
    }

    private bool VoiceChinese => ResolvedLanguage == "zh";

    public bool VoiceInputPolishEnabled
    {
        get => _voiceInputConfig.PolishEnabled;
        set
        {
            // An unchanged value returns early, so no save runs and no change notices are raised.
            if (_voiceInputConfig.PolishEnabled == value) return;
            // The record copy replaces the whole config, which is why VoiceInputConfig is notified
            // along with the toggle after the setting is persisted.
            _voiceInputConfig = _voiceInputConfig with { PolishEnabled = value };
            PersistVoiceInputSetting(_voiceInputConfig);
            OnPropertyChanged(nameof(VoiceInputPolishEnabled));
            OnPropertyChanged(nameof(VoiceInputConfig));
        }
    }

    /// <summary>
    /// Raising a change for each language-dependent voice label makes bound controls re-read them,
    /// so they switch language without rebuilding the view model.
    /// </summary>
    public void NotifyVoiceCatalogLanguageChanged()
    {
        foreach (var name in new[] { nameof(VoiceEnableText), nameof(VoicePolishText), nameof(VoiceRefreshModelsText), nameof(VoiceAsrHint), nameof(VoiceCatalogStatusText) })
        {
            OnPropertyChanged(name);
        }
    }
    public string[] VoiceAsrModels => _voiceAsrModels;
    public bool VoiceCatalogNotBusy => !_voiceCatalogBusy;
    public string VoiceRefreshModelsText => VoiceChinese ? "检查可用模型" : "Check available models";
    public string VoiceEnableText => VoiceChinese ? "启用麦克风输入" : "Enable microphone input";
    public string VoicePolishText => VoiceChinese ? "使用 MiniMax 润色（失败时保留原转写）" : "Polish with MiniMax (keep transcript on failure)";
    /// <summary>
    /// The message is stored already translated, so it keeps the language that was active when the
    /// failure was reported.
    /// </summary>
    public void ReportVoiceSettingsFailure()
    {
        _voiceInputSaveStatus = VoiceChinese ? "语音设置未保存，请检查本机凭据存储与配置文件权限。" : "Voice settings not saved; check local credential store and config permissions.";
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
    }
    public string VoiceAsrHint => VoiceChinese ? "仅列出 ValleLia 授权的识别模型；留空自动选择。" : "Authorized ValleLia ASR models only; empty selects automatically.";
    /// <summary>
    /// Each catalog status code gets a localized message. Any unlisted code, including
    /// "vallelia_catalog_unavailable" set when the check throws, gets the generic failure text.
    /// </summary>
    public string VoiceCatalogStatusText => _voiceCatalogStatus switch
    {
        "ready" => VoiceChinese ? "ValleLia 语音识别已就绪" : "ValleLia ASR is available",
        "checking" => VoiceChinese ? "正在检查 ValleLia 模型权限…" : "Checking ValleLia model access…",
        "missing_vallelia_key" => VoiceChinese ? "请保存 ValleLia Key；不会读取旧厂商密钥。" : "Save an ValleLia key; legacy vendor secrets are not reused.",
        "vallelia_asr_unavailable" => VoiceChinese ? "语音识别暂不可用：ValleLia 尚未为此 Key 提供 ASR。朗读模型不能用于识别；不会录音或回退直连。" : "ASR unavailable for this ValleLia key. TTS cannot transcribe. No recording or direct-provider fallback.",
        "not_checked" => VoiceChinese ? "尚未检查。使用麦克风前会检查 ValleLia 的 ASR 能力。" : "Not checked. ValleLia ASR capability is checked before recording.",
        _ => VoiceChinese ? "ValleLia 模型检查失败，请检查 Key 权限与网络后重试。" : "ValleLia model check failed; check key access and network, then retry."
    };
    /// <summary>
    /// A call made while a check is running returns at once. Busy and "checking" are set and
    /// announced before any await, so the bound button disables and progress shows immediately. The
    /// key is read from the secret store under a fixed name and passed to the gateway, and the
    /// result's models and status are kept. A non-cancellation exception becomes
    /// "vallelia_catalog_unavailable", while cancellation propagates to the caller. The finally block
    /// always clears busy and refreshes the models, status and busy bindings.
    /// </summary>
    public async Task RefreshVoiceModelsAsync(ValleliaVoiceGateway gateway, IVoiceInputSecretStore store, CancellationToken ct = default)
    {
        if (_voiceCatalogBusy) return;
        _voiceCatalogBusy = true;
        var previousStatus = _voiceCatalogStatus;
        _voiceCatalogStatus = "checking";
        OnPropertyChanged(nameof(VoiceCatalogNotBusy));
        OnPropertyChanged(nameof(VoiceCatalogStatusText));
        try { var key = await store.ReadAsync("CodexWatchdog/ValleLia", ct); var result = await gateway.GetCatalogAsync(key, ct, true, _voiceInputConfig.ApiBaseUrl); _voiceAsrModels = result.AsrModels; _voiceCatalogStatus = result.Status; }
        catch (OperationCanceledException) { _voiceCatalogStatus = previousStatus; throw; }
        catch (Exception exception) when (exception is not OperationCanceledException) { _voiceCatalogStatus = "vallelia_catalog_unavailable"; }
        finally { _voiceCatalogBusy = false; OnPropertyChanged(nameof(VoiceAsrModels)); OnPropertyChanged(nameof(VoiceCatalogStatusText)); OnPropertyChanged(nameof(VoiceCatalogNotBusy)); }
    }
}

/// <summary>
/// A grid row for one collector, where LocationText and NextRun simply re-expose Scope and LastRun.
/// A Status equal to "Healthy", ignoring case, gives a green text and background pair, and any
/// other status gives amber. A new brush is built on every read.
/// </summary>
public sealed record CollectorRowViewModel(
    string CollectorId,
    string Scope,
    string Status,
    string LastRun,
    string Duration)
{
    public string LocationText => Scope;
    public string NextRun => LastRun;
    public Avalonia.Media.IBrush StatusForeground => new Avalonia.Media.SolidColorBrush(
        string.Equals(Status, "Healthy", StringComparison.OrdinalIgnoreCase)
            ? Avalonia.Media.Color.Parse("#087443")
            : Avalonia.Media.Color.Parse("#B54708"));
    public Avalonia.Media.IBrush StatusBackground => new Avalonia.Media.SolidColorBrush(
        string.Equals(Status, "Healthy", StringComparison.OrdinalIgnoreCase)
            ? Avalonia.Media.Color.Parse("#E9F8EF")
            : Avalonia.Media.Color.Parse("#FFF4E5"));
}

/// <summary>
/// A grid row for one finding. Severity is matched case-sensitively: "Critical" is red, "Warning"
/// is amber, and anything else, such as "critical", is gray. DetectedAt and Age always return the
/// same fixed strings.
/// </summary>
public sealed record FindingRowViewModel(
    string FindingId,
    string Severity,
    string Title,
    string CollectorId,
    string Status)
{
    public string SeverityText => Severity;
    public Avalonia.Media.IBrush SeverityForeground => new Avalonia.Media.SolidColorBrush(Severity switch
    {
        "Critical" => Avalonia.Media.Color.Parse("#C1121F"),
        "Warning" => Avalonia.Media.Color.Parse("#B54708"),
        _ => Avalonia.Media.Color.Parse("#344054")
    });
    public Avalonia.Media.IBrush SeverityBackground => new Avalonia.Media.SolidColorBrush(Severity switch
    {
        "Critical" => Avalonia.Media.Color.Parse("#FFF1F3"),
        "Warning" => Avalonia.Media.Color.Parse("#FFF7E8"),
        _ => Avalonia.Media.Color.Parse("#F2F4F7")
    });
    public string DetectedAt => "latest";
    public string Age => "new";
}
