using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Core;

namespace CodexWatchdog.Tests;

public sealed class AppVoiceTests : IDisposable
{
    private const string Key = "good-key";
    private readonly string _dir = Directory.CreateTempSubdirectory("cwd-voice-").FullName;
    private readonly LocalServer _server;
    private readonly string _baseUrl;
    private readonly ValleliaVoiceGateway _gateway = new(ValleliaVoiceGateway.CreateHttpClient());

    /// <summary>A voice gateway in small on 127.0.0.1, answering each request from its body.</summary>
    public AppVoiceTests()
    {
        _server = new LocalServer(async context =>
        {
            var (status, body) = Answer(context.Request);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        });
        _baseUrl = _server.Url + "v1";
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private static (int Status, string Body) Answer(HttpListenerRequest request)
    {
        if (request.Headers["Authorization"] != "Bearer " + Key) return (401, "{}");
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        var form = Encoding.Latin1.GetString(buffer.ToArray());
        return request.Url!.AbsolutePath switch
        {
            "/v1/models" => (200, """{"data":[{"id":"asr-b","supports_audio_transcription":true,"supports_audio_input":true,"supported_endpoint_types":["audio-transcription"]},{"id":"MiniMax-M3.1-Flash","supports_text_input":true,"supported_endpoint_types":["openai"]}]}"""),
            "/v1/audio/transcriptions" when form.Contains("asr-b") && form.Contains("RIFF") => (200, JsonSerializer.Serialize(new { text = $"heard {form.Length} bytes" })),
            "/v1/chat/completions" => (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = JsonNode.Parse(buffer.ToArray())!["messages"]![1]!["content"]!.GetValue<string>().ToUpperInvariant() } } } })),
            _ => (404, "{}")
        };
    }

    [Fact]
    public async Task GatewayChecksCatalogTranscribesWavAndPolishesAtConfiguredBaseUrl()
    {
        var config = new VoiceInputConfig { Enabled = true, ApiBaseUrl = _baseUrl }.ForVallelia();
        Assert.Equal(VoiceInputConfig.ValleliaBaseUrl, (config with { Provider = "OpenAI" }).ForVallelia().PolishApiBaseUrl);
        Assert.Null(await _gateway.CheckAsync(config, Key, CancellationToken.None));

        var wav = Path.Combine(_dir, "voice-1.wav");
        using (var writer = new BinaryWriter(File.Create(wav)))
        {
            var samples = Enumerable.Range(0, 4000).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000))).ToArray();
            writer.Write("RIFF"u8);
            writer.Write(36 + samples.Length * 2);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(16000);
            writer.Write(32000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples.Length * 2);
            foreach (var sample in samples) writer.Write(sample);
        }
        var transcript = await _gateway.TranscribeAsync(wav, Key, config.ApiBaseUrl, config.TranscriptionModel, CancellationToken.None);
        Assert.True(transcript.Success, transcript.ErrorMessage);
        Assert.StartsWith("heard ", transcript.Text);

        var polish = await _gateway.PolishAsync(" open the log ", Key, config.PolishApiBaseUrl, config.PolishModel, CancellationToken.None);
        Assert.Equal(new VoiceInputPolishResult(true, "OPEN THE LOG", ""), polish);
    }

    [Fact]
    public async Task ReadinessAnswersMissingAndRejectedKeys()
    {
        var config = new VoiceInputConfig { Enabled = true, ApiBaseUrl = _baseUrl }.ForVallelia();
        Assert.Equal(VoiceInputRunStatus.MissingApiKey, (await _gateway.CheckAsync(config, " ", CancellationToken.None))!.Status);
        Assert.Equal(new VoiceInputRunResult(VoiceInputRunStatus.ApiKeyRejected, "vallelia_http_401"), await _gateway.CheckAsync(config, "stale-key", CancellationToken.None));
    }

    [Fact]
    public async Task UnsupportedControllerAnswersDisabledAndRefusesToRecord()
    {
        if (OperatingSystem.IsWindows()) return;
        var controller = VoiceInputServices.CreateDefaultController();
        Assert.Equal(VoiceInputRunResult.Disabled, await controller.ToggleAsync(VoiceInputConfig.CreateDefault(), CancellationToken.None));
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => controller.ToggleAsync(new VoiceInputConfig { Enabled = true }, CancellationToken.None));
        Assert.False(controller.IsRecording);
    }
}
