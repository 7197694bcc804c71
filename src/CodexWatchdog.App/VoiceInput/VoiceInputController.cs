/*
 * Runs one push-to-talk voice input cycle and supplies the HTTP clients behind it. The first
 * ToggleAsync call starts the recorder. The next call stops it, reads the ASR secret, and sends
 * the audio file to the transcriber. It then optionally polishes the transcript with a chat model
 * and inserts the final text into the sink. The recorded file is deleted whatever the outcome. The
 * routing transcriber sends a Tencent Cloud ASR host to one implementation and everything else to
 * the OpenAI-style multipart endpoint.
 */
using CodexWatchdog.Core;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CodexWatchdog.App.VoiceInput;

/// <summary>
/// Text is empty whenever Success is false, and ErrorMessage is empty on success.
/// </summary>
public sealed record VoiceInputTranscriptionResult(bool Success, string Text, string ErrorMessage);
/// <summary>
/// On failure Text still carries the unpolished transcript, so callers can fall back to it without
/// keeping their own copy.
/// </summary>
public sealed record VoiceInputPolishResult(bool Success, string Text, string ErrorMessage);

public sealed class VoiceInputController
{
    private IVoiceInputRecorder recorder;
    private IVoiceInputTranscriber transcriber;
    private IVoiceInputTextSink textSink;
    private IVoiceInputSecretStore secretStore;
    private string workingDirectory;
    /// <summary>
    /// Optional: when null and polishing is enabled, the transcript is inserted unpolished and the
    /// result message reports the polish failure.
    /// </summary>
    private readonly IVoiceInputTextPolisher? textPolisher;
    /// <summary>
    /// Optional pre-start gate; when null, recording starts without any readiness check.
    /// </summary>
    private readonly IVoiceInputReadiness? readiness;

    public VoiceInputController(IVoiceInputRecorder recorder, IVoiceInputTranscriber transcriber, IVoiceInputTextSink textSink, IVoiceInputSecretStore secretStore, string workingDirectory, IVoiceInputTextPolisher? textPolisher = null, IVoiceInputReadiness? readiness = null)
    {
        this.recorder = recorder;
        this.transcriber = transcriber;
        this.textSink = textSink;
        this.secretStore = secretStore;
        this.workingDirectory = workingDirectory;
        this.textPolisher = textPolisher;
        this.readiness = readiness;
    }

    /// <summary>
    /// Taken from the recorder on every read, so ToggleAsync and callers see the same state even if
    /// the recorder changes it itself.
    /// </summary>
    public bool IsRecording => recorder.IsRecording;

    /// <summary>
    /// Alternates on recorder state: idle starts recording, recording stops and processes. A
    /// disabled config blocks only starting; an active recording is still stopped and its audio
    /// discarded with a Disabled result.
    /// </summary>
    public async Task<VoiceInputRunResult> ToggleAsync(VoiceInputConfig config, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config);
        cancellationToken.ThrowIfCancellationRequested();
        // The config is normalised by ForVallelia before any checks, so both Enabled and the
        // credential names are read from the normalised form.
        config = config.ForVallelia();
        if (!config.Enabled && !recorder.IsRecording)
        {
            return VoiceInputRunResult.Disabled;
        }
        if (!recorder.IsRecording)
        {
            // The readiness check runs only before starting, so a missing or invalid setup is
            // reported before audio is captured; any non-null result aborts the start.
            if (readiness is not null)
            {
                config = config.ForVallelia();
                string? asrKeyForCheck = await secretStore.ReadAsync(config.ApiKeyCredentialName, cancellationToken);
                VoiceInputRunResult? readinessResult = await readiness.CheckAsync(config, asrKeyForCheck, cancellationToken);
                if (readinessResult is not null)
                {
                    return readinessResult;
                }
            }
            // Creates the working directory if needed, because the recorder is handed only the
            // directory and is expected to write the audio file there.
            Directory.CreateDirectory(workingDirectory);
            await recorder.StartAsync(workingDirectory, cancellationToken);
            return new VoiceInputRunResult(VoiceInputRunStatus.RecordingStarted, "Recording started.");
        }

        // Stops with CancellationToken.None so a cancelled caller still ends the recording and
        // gets a file path that the finally block can delete.
        string audioPath = await recorder.StopAsync(CancellationToken.None);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Re-checked after stopping because the config may have been disabled while recording
            // was in progress.
            if (!config.Enabled)
            {
                return VoiceInputRunResult.Disabled;
            }
            // Blank config values fall back to the defaults from CreateDefault; the same pattern
            // is used for the model and base URL below.
            string credentialName = string.IsNullOrWhiteSpace(config.ApiKeyCredentialName) ? VoiceInputConfig.CreateDefault().ApiKeyCredentialName : config.ApiKeyCredentialName.Trim();
            string? apiKey = await secretStore.ReadAsync(credentialName, cancellationToken);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new VoiceInputRunResult(VoiceInputRunStatus.MissingApiKey, "ASR secret is not configured.");
            }
            string model = string.IsNullOrWhiteSpace(config.TranscriptionModel) ? VoiceInputConfig.CreateDefault().TranscriptionModel : config.TranscriptionModel.Trim();
            string apiBaseUrl = string.IsNullOrWhiteSpace(config.ApiBaseUrl) ? VoiceInputConfig.CreateDefault().ApiBaseUrl : config.ApiBaseUrl.Trim();
            // The base URL chosen here decides which backend a RoutingVoiceInputTranscriber uses.
            VoiceInputTranscriptionResult transcription = await transcriber.TranscribeAsync(audioPath, apiKey.Trim(), apiBaseUrl, model, cancellationToken);
            if (!transcription.Success)
            {
                return new VoiceInputRunResult(VoiceInputRunStatus.TranscriptionFailed, transcription.ErrorMessage);
            }
            string text = transcription.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new VoiceInputRunResult(VoiceInputRunStatus.EmptyTranscript, "No speech text was returned.");
            }
            VoiceInputPolishResult polish = await TryPolishAsync(config, text, cancellationToken);
            // Polished text is used only when the polish succeeded and returned non-blank text;
            // otherwise the trimmed transcript is inserted.
            string finalText = polish.Success && !string.IsNullOrWhiteSpace(polish.Text) ? polish.Text.Trim() : text;
            await textSink.InsertTextAsync(finalText, cancellationToken);
            // A polish that is disabled reports success, so only a real polish failure with a
            // message changes the status text, e.g. "Text inserted; polish failed: ValleLia secret
            // is not configured.".
            string message = polish.Success || string.IsNullOrWhiteSpace(polish.ErrorMessage) ? "Text inserted." : "Text inserted; polish failed: " + polish.ErrorMessage;
            return new VoiceInputRunResult(VoiceInputRunStatus.TextInserted, message, finalText);
        }
        finally
        {
            TryDelete(audioPath);
        }
    }

    /// <summary>
    /// Never throws for ordinary failures: every failing path returns Success false with the
    /// original text, so ToggleAsync always has text to insert. Only cancellation requested by the
    /// caller propagates.
    /// </summary>
    private async Task<VoiceInputPolishResult> TryPolishAsync(VoiceInputConfig config, string text, CancellationToken cancellationToken)
    {
        if (!config.PolishEnabled)
        {
            return new VoiceInputPolishResult(true, text, "");
        }
        if (textPolisher is null)
        {
            return new VoiceInputPolishResult(false, text, "ValleLia polish runtime is not available.");
        }
        string credentialName = string.IsNullOrWhiteSpace(config.PolishApiKeyCredentialName) ? VoiceInputConfig.CreateDefault().PolishApiKeyCredentialName : config.PolishApiKeyCredentialName.Trim();
        string? apiKey = await secretStore.ReadAsync(credentialName, cancellationToken);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new VoiceInputPolishResult(false, text, "ValleLia secret is not configured.");
        }
        string apiBaseUrl = string.IsNullOrWhiteSpace(config.PolishApiBaseUrl) ? VoiceInputConfig.CreateDefault().PolishApiBaseUrl : config.PolishApiBaseUrl.Trim();
        string model = string.IsNullOrWhiteSpace(config.PolishModel) ? VoiceInputConfig.CreateDefault().PolishModel : config.PolishModel.Trim();
        try
        {
            return await textPolisher.PolishAsync(text, apiKey.Trim(), apiBaseUrl, model, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new VoiceInputPolishResult(false, text, "vallelia_polish_failed");
        }
    }

    /// <summary>
    /// Deletion errors are swallowed so that cleanup in ToggleAsync's finally block cannot replace
    /// the run result or an exception already in flight.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Sends the transcript as a non-streamed chat completion and returns the first choice's message
/// content as the polished text.
/// </summary>
public sealed class DeepSeekVoiceInputTextPolisher : IVoiceInputTextPolisher
{
    private const string DefaultApiBaseUrl = "https://api.deepseek.com";
    /// <summary>
    /// Tells the model, in Chinese, to polish the recognised text lightly and summarise only where
    /// necessary. It asks the model to keep the meaning, add no facts, keep command-like text
    /// executable, and output only the final text.
    /// </summary>
    private const string SystemPrompt = "你是 LCwd 的语音输入后处理器。请把用户语音识别文本进行中文润色和必要的轻度总结。要求：保留原意；修正错别字、标点和口语停顿；不添加事实；如果原文像命令或提示词，保持可执行表达；只输出最终文本。";
    private HttpClient httpClient;

    public DeepSeekVoiceInputTextPolisher(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<VoiceInputPolishResult> PolishAsync(string transcript, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken)
    {
        // A blank transcript counts as a successful polish to an empty string without a network
        // call.
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return new VoiceInputPolishResult(true, "", "");
        }
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new VoiceInputPolishResult(false, transcript, "DeepSeek API key is missing.");
        }

        // The low temperature keeps output close to the input, and stream false makes the reply a
        // single JSON body that is parsed below.
        string requestJson = JsonSerializer.Serialize(new
        {
            model = string.IsNullOrWhiteSpace(model) ? VoiceInputConfig.CreateDefault().PolishModel : model.Trim(),
            messages = new[]
            {
                new { role = "system", content = SystemPrompt },
                new { role = "user", content = transcript }
            },
            temperature = 0.2,
            stream = false
        });
        using HttpRequestMessage request = new(HttpMethod.Post, BuildChatCompletionUri(apiBaseUrl));
        request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so error responses can include up to 240
        // characters of the server's text.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return new VoiceInputPolishResult(false, transcript, $"DeepSeek polish failed: {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForMessage(body)}");
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // A missing "choices" property leaves a default element whose ValueKind is Undefined,
            // which fails the array check instead of throwing.
            JsonElement choices = document.RootElement.TryGetProperty("choices", out JsonElement value) ? value : default;
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            {
                return new VoiceInputPolishResult(false, transcript, "DeepSeek polish response did not include choices.");
            }
            JsonElement first = choices[0];
            string content = first.TryGetProperty("message", out JsonElement message) && message.TryGetProperty("content", out JsonElement contentElement)
                ? contentElement.GetString() ?? ""
                : "";
            if (string.IsNullOrWhiteSpace(content))
            {
                return new VoiceInputPolishResult(false, transcript, "DeepSeek polish response was empty.");
            }
            return new VoiceInputPolishResult(true, content.Trim(), "");
        }
        catch (JsonException exception)
        {
            return new VoiceInputPolishResult(false, transcript, "DeepSeek polish response was invalid JSON: " + exception.Message);
        }
    }

    private static Uri BuildChatCompletionUri(string apiBaseUrl)
    {
        string baseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl.Trim();
        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute), "chat/completions");
    }

    /// <summary>
    /// Flattens line endings into spaces and caps the body at 240 characters. For example, a
    /// 500-character body becomes its first 240 characters plus "...".
    /// </summary>
    private static string TrimForMessage(string value)
    {
        string compact = string.IsNullOrWhiteSpace(value) ? "" : value.ReplaceLineEndings(" ").Trim();
        return compact.Length <= 240 ? compact : compact[..240] + "...";
    }
}

/// <summary>
/// Uploads the recorded file as multipart form data (a "model" field and a "file" part typed
/// audio/wav) and reads the "text" property of the JSON reply.
/// </summary>
public sealed class OpenAiVoiceInputTranscriber : IVoiceInputTranscriber
{
    private HttpClient httpClient;

    public OpenAiVoiceInputTranscriber(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<VoiceInputTranscriptionResult> TranscribeAsync(string audioPath, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new VoiceInputTranscriptionResult(false, "", "OpenAI API key is missing.");
        }
        if (!File.Exists(audioPath))
        {
            return new VoiceInputTranscriptionResult(false, "", "Recorded audio file is missing.");
        }
        using MultipartFormDataContent content = new();
        content.Add(new StringContent(model), "model");
        // The whole audio file is read into memory before sending.
        ByteArrayContent audioContent = new(await File.ReadAllBytesAsync(audioPath, cancellationToken));
        audioContent.Headers.ContentType = MediaTypeHeaderValue.Parse("audio/wav");
        content.Add(audioContent, "file", Path.GetFileName(audioPath));
        using HttpRequestMessage request = new(HttpMethod.Post, BuildTranscriptionUri(apiBaseUrl))
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Reports the URI the request was actually sent to, falling back to the fixed path
            // text if none is set.
            string attemptedUrl = request.RequestUri?.ToString() ?? "audio/transcriptions";
            // 404 and 405 get a dedicated message because they indicate a base URL that does not
            // serve audio transcription at all, rather than a bad request.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
            {
                return new VoiceInputTranscriptionResult(false, "", $"This API does not support audio transcription at {attemptedUrl}: {(int)response.StatusCode} {response.ReasonPhrase}. Use an endpoint that supports /audio/transcriptions.");
            }
            return new VoiceInputTranscriptionResult(false, "", $"Transcription failed at {attemptedUrl}: {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForMessage(body)}");
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // A reply without a "text" property counts as success with empty text, which
            // ToggleAsync reports as EmptyTranscript.
            string text = document.RootElement.TryGetProperty("text", out JsonElement value) ? value.GetString() ?? "" : "";
            return new VoiceInputTranscriptionResult(true, text, "");
        }
        catch (JsonException exception)
        {
            return new VoiceInputTranscriptionResult(false, "", "Transcription response was invalid JSON: " + exception.Message);
        }
    }

    private Uri BuildTranscriptionUri(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return new Uri("audio/transcriptions", UriKind.Relative);
        }
        return new Uri(new Uri(apiBaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute), "audio/transcriptions");
    }

    private static string TrimForMessage(string value)
    {
        string compact = string.IsNullOrWhiteSpace(value) ? "" : value.ReplaceLineEndings(" ").Trim();
        return compact.Length <= 240 ? compact : compact[..240] + "...";
    }
}

/// <summary>
/// Picks a backend per call from the base URL alone; the arguments are passed through unchanged.
/// </summary>
public sealed class RoutingVoiceInputTranscriber : IVoiceInputTranscriber
{
    private IVoiceInputTranscriber openAiTranscriber;
    private IVoiceInputTranscriber tencentCloudAsrTranscriber;

    public RoutingVoiceInputTranscriber(IVoiceInputTranscriber openAiTranscriber, IVoiceInputTranscriber tencentCloudAsrTranscriber)
    {
        this.openAiTranscriber = openAiTranscriber;
        this.tencentCloudAsrTranscriber = tencentCloudAsrTranscriber;
    }

    public Task<VoiceInputTranscriptionResult> TranscribeAsync(string audioPath, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken)
    {
        IVoiceInputTranscriber selected = IsTencentCloudAsrEndpoint(apiBaseUrl) ? tencentCloudAsrTranscriber : openAiTranscriber;
        return selected.TranscribeAsync(audioPath, apiKey, apiBaseUrl, model, cancellationToken);
    }

    private static bool IsTencentCloudAsrEndpoint(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || !Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }
        return uri.Host.EndsWith("tencentcloudapi.com", StringComparison.OrdinalIgnoreCase) &&
            uri.Host.Contains("asr", StringComparison.OrdinalIgnoreCase);
    }
}
