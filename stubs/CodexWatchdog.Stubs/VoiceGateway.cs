/*
 * Stand-in for the Vallelia voice gateway (an OpenAI-style speech and chat service), which can't
 * be had here. Every call needs "Authorization: Bearer <key>" with a key listed in
 * <data>/voice/keys.txt (one a line, '#' for comments); the model list is <data>/voice/models.json.
 * No speech recogniser can be had either, so a transcription is not speech-to-text: it is a line
 * computed from the uploaded WAV itself (duration, sample rate, bit depth, channels and peak level
 * read from its RIFF header and samples). A chat completion "polishes" the last user message
 * plainly: whitespace collapsed, first letter capitalised, final punctuation added.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static CodexWatchdog.Stubs.Http;

namespace CodexWatchdog.Stubs;

public static class VoiceGateway
{
    public static void Models(HttpListenerContext context, string data)
    {
        if (Authorized(context, data)) Json(context, 200, new JsonObject { ["object"] = "list", ["data"] = LoadModels(data) });
    }

    public static void Transcribe(HttpListenerContext context, string data)
    {
        if (!Authorized(context, data)) return;
        var parts = ReadMultipart(context);
        var model = parts.TryGetValue("model", out var modelBytes) ? Encoding.UTF8.GetString(modelBytes).Trim() : "";
        if (!HasModel(data, model, "supports_audio_transcription"))
        {
            Error(context, 400, "model_not_found", $"No transcription model '{model}'.");
            return;
        }
        var text = parts.TryGetValue("file", out var audio) ? DescribeWav(audio) : null;
        if (text is null)
        {
            Error(context, 400, "invalid_audio", "The file part must be a PCM WAV recording.");
            return;
        }
        Json(context, 200, new JsonObject { ["text"] = text });
    }

    public static void Complete(HttpListenerContext context, string data)
    {
        if (!Authorized(context, data)) return;
        var body = JsonNode.Parse(ReadBody(context));
        var model = Str(body, "model");
        if (!HasModel(data, model, "supports_text_input"))
        {
            Error(context, 400, "model_not_found", $"No chat model '{model}'.");
            return;
        }
        var user = (body?["messages"] as JsonArray ?? []).LastOrDefault(message => Str(message, "role") == "user");
        var text = Regex.Replace(Str(user, "content").Trim(), @"\s+", " ");
        if (text.Length > 0) text = char.ToUpperInvariant(text[0]) + text[1..];
        if (text.Length > 0 && !".!?。！？…".Contains(text[^1])) text += char.IsAscii(text[^1]) ? "." : "。";
        Json(context, 200, new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                ["finish_reason"] = "stop",
            }),
        });
    }

    private static bool Authorized(HttpListenerContext context, string data)
    {
        var header = context.Request.Headers["Authorization"] ?? "";
        var keysPath = Path.Combine(data, "voice", "keys.txt");
        var keys = File.Exists(keysPath)
            ? File.ReadAllLines(keysPath).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#'))
            : [];
        if (header.StartsWith("Bearer ", StringComparison.Ordinal) && keys.Contains(header["Bearer ".Length..].Trim(), StringComparer.Ordinal)) return true;
        Error(context, 401, "invalid_api_key", "The API key is missing or not known.");
        return false;
    }

    private static JsonArray LoadModels(string data) => ReadJson(Path.Combine(data, "voice", "models.json")) as JsonArray ?? [];

    private static bool HasModel(string data, string id, string capability)
        => LoadModels(data).Any(model => Str(model, "id") == id && Bool(model, capability));

    /// <summary>Splits a multipart/form-data body into its named parts.</summary>
    private static Dictionary<string, byte[]> ReadMultipart(HttpListenerContext context)
    {
        var parts = new Dictionary<string, byte[]>();
        var boundary = Regex.Match(context.Request.ContentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        if (boundary.Length == 0) return parts;
        var body = ReadBody(context);
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var start = body.AsSpan().IndexOf(delimiter);
        while (start >= 0)
        {
            var partStart = start + delimiter.Length + 2;
            var length = partStart < body.Length ? body.AsSpan(partStart).IndexOf(delimiter) : -1;
            if (length < 0) break;
            var part = body.AsSpan(partStart, length - 2);
            var split = part.IndexOf("\r\n\r\n"u8);
            if (split >= 0)
            {
                var headers = Encoding.UTF8.GetString(part[..split]);
                var name = Regex.Match(headers, "[; ]name=\"?([^\";\r\n]+)\"?").Groups[1].Value;
                parts[name] = part[(split + 4)..].ToArray();
            }
            start = partStart + length;
        }
        return parts;
    }

    /// <summary>Reads the RIFF header and the PCM samples; null when the bytes are no PCM WAV.</summary>
    private static string? DescribeWav(byte[] wav)
    {
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
        int channels = 0, rate = 0, bits = 0;
        for (var offset = 12; offset + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, offset, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(wav, offset + 4), (uint)(wav.Length - offset - 8));
            if (id == "fmt " && size >= 16)
            {
                channels = BitConverter.ToInt16(wav, offset + 10);
                rate = BitConverter.ToInt32(wav, offset + 12);
                bits = BitConverter.ToInt16(wav, offset + 22);
            }
            else if (id == "data" && channels > 0 && rate > 0 && bits is 8 or 16)
            {
                var frames = size / (channels * bits / 8);
                var peak = 0.0;
                for (var i = 0; i + bits / 8 <= size; i += bits / 8)
                {
                    var sample = bits == 16 ? BitConverter.ToInt16(wav, offset + 8 + i) / 32768.0 : (wav[offset + 8 + i] - 128) / 128.0;
                    peak = Math.Max(peak, Math.Abs(sample));
                }
                var level = peak > 0 ? $"peak {20 * Math.Log10(peak):0.0} dBFS" : "silent";
                var layout = channels == 1 ? "mono" : channels == 2 ? "stereo" : $"{channels}-channel";
                return $"[{(double)frames / rate:0.00} s of {layout} {bits}-bit audio at {rate} Hz, {level}]";
            }
            offset += 8 + size + (size & 1);
        }
        return null;
    }

    private static void Error(HttpListenerContext context, int status, string code, string message)
        => Json(context, status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
}
