/*
 * Sends one recorded clip to the Tencent Cloud speech service's SentenceRecognition action and
 * turns the reply into a VoiceInputTranscriptionResult. TranscribeAsync parses the credential text
 * and checks that the file exists, is non-empty, is at most 3 MB and, if it is a readable WAV
 * file, runs no longer than 60 seconds. It then builds a JSON body holding the Base64 audio.
 * BuildAuthorization signs that exact body string with keys derived from SecretKey, and one
 * timestamp feeds both the signature and the X-TC-Timestamp header. Validation and service errors
 * come back as unsuccessful results with a message, while file, HTTP and cancellation exceptions
 * propagate.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.VoiceInput;

public sealed class TencentCloudAsrTranscriber(HttpClient httpClient, Func<DateTimeOffset>? utcNow = null) : IVoiceInputTranscriber
{
    private const string Service = "asr";
    private const string Action = "SentenceRecognition";
    private const string Version = "2019-06-14";
    private const string DefaultEndpoint = "https://asr.tencentcloudapi.com";
    /// <summary>
    /// A supplied utcNow replaces the system UTC clock, which fixes both the signed timestamp and
    /// the date in the credential scope.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);

    public async Task<VoiceInputTranscriptionResult> TranscribeAsync(string audioPath, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken)
    {
        // apiKey carries both secrets as one piece of text; null means one of the two was blank or
        // absent.
        var credentials = TencentCloudAsrCredentials.Parse(apiKey);
        if (credentials is null)
        {
            return new VoiceInputTranscriptionResult(false, "", "Tencent Cloud ASR credentials are missing. Save SecretId and SecretKey first.");
        }

        if (!File.Exists(audioPath))
        {
            return new VoiceInputTranscriptionResult(false, "", "Recorded audio file is missing.");
        }

        var audio = await File.ReadAllBytesAsync(audioPath, cancellationToken);
        if (audio.Length == 0)
        {
            return new VoiceInputTranscriptionResult(false, "", "Recorded audio file is empty.");
        }

        // 3 * 1024 * 1024 is 3,145,728 bytes of raw audio. The Base64 text sent is about a third
        // larger, while DataLen reports the raw size.
        if (audio.Length > 3 * 1024 * 1024)
        {
            return new VoiceInputTranscriptionResult(false, "", "Tencent Cloud SentenceRecognition accepts short audio only; keep one recording under 60 seconds and 3 MB.");
        }

        // Non-WAV or unreadable files give zero, so only WAV clips whose header shows more than 60
        // seconds are stopped here. At 16 kHz, 16-bit mono, a full minute is 1,920,000 bytes,
        // under the size limit, so length is the limit such clips normally hit.
        var duration = TryReadWavDuration(audioPath);
        if (duration > TimeSpan.FromSeconds(60))
        {
            return new VoiceInputTranscriptionResult(false, "", "Tencent Cloud SentenceRecognition accepts audio under 60 seconds. Record a shorter clip.");
        }

        var endpoint = ResolveEndpoint(apiBaseUrl);
        var engine = string.IsNullOrWhiteSpace(model) ? VoiceInputConfig.CreateDefault().TranscriptionModel : model.Trim();
        // SortedDictionary fixes the property order. This exact string is both hashed for the
        // signature and sent as the body, so nothing may alter it in between.
        var payload = JsonSerializer.Serialize(new SortedDictionary<string, object?>
        {
            ["Data"] = Convert.ToBase64String(audio),
            ["DataLen"] = audio.Length,
            ["EngSerViceType"] = engine,
            ["SourceType"] = 1,
            ["VoiceFormat"] = ResolveVoiceFormat(audioPath)
        });
        // Taken once, so the header and the signature carry the same second.
        var timestamp = _utcNow().ToUnixTimeSeconds();
        var authorization = BuildAuthorization(credentials, endpoint.Host, timestamp, payload);

        // StringContent with UTF-8 and application/json sends "application/json; charset=utf-8",
        // which is exactly the Content-Type value signed in BuildAuthorization; changing either
        // breaks the signature.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Headers.TryAddWithoutValidation("Host", endpoint.Host);
        request.Headers.TryAddWithoutValidation("X-TC-Action", Action);
        request.Headers.TryAddWithoutValidation("X-TC-Timestamp", timestamp.ToString());
        request.Headers.TryAddWithoutValidation("X-TC-Version", Version);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A failing status reports the status code plus up to 240 characters of the body. An Error
        // object in a success body is handled by ParseResponse.
        if (!response.IsSuccessStatusCode)
        {
            return new VoiceInputTranscriptionResult(false, "", $"Tencent Cloud ASR failed: {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForMessage(body)}");
        }

        return ParseResponse(body);
    }

    private static Uri ResolveEndpoint(string apiBaseUrl)
    {
        var raw = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultEndpoint : apiBaseUrl.Trim();
        return new Uri(raw.TrimEnd('/') + "/");
    }

    /// <summary>
    /// First it builds a canonical request from the method, path "/", an empty query, the two
    /// signed headers and the hex SHA-256 of the body. It then hashes that request into a string to
    /// sign, together with the timestamp and the scope. The signing key is chained by HMAC-SHA256
    /// from "TC3"+SecretKey through the UTC date, the service name and "tc3_request".
    /// </summary>
    private static string BuildAuthorization(TencentCloudAsrCredentials credentials, string host, long timestamp, string payload)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd");
        // Each header line ends in a newline and Join adds another, which leaves a blank line
        // before the signed-header list. The names must be lower case and appear in the same order
        // as in signedHeaders.
        var canonicalHeaders = $"content-type:application/json; charset=utf-8\nhost:{host}\n";
        const string signedHeaders = "content-type;host";
        var canonicalRequest = string.Join('\n',
            "POST",
            "/",
            "",
            canonicalHeaders,
            signedHeaders,
            Sha256Hex(payload));
        var credentialScope = $"{date}/{Service}/tc3_request";
        var stringToSign = string.Join('\n',
            "TC3-HMAC-SHA256",
            timestamp.ToString(),
            credentialScope,
            Sha256Hex(canonicalRequest));
        var secretDate = HmacSha256(Encoding.UTF8.GetBytes($"TC3{credentials.SecretKey}"), date);
        var secretService = HmacSha256(secretDate, Service);
        var secretSigning = HmacSha256(secretService, "tc3_request");
        var signature = ToHex(HmacSha256(secretSigning, stringToSign));
        return $"TC3-HMAC-SHA256 Credential={credentials.SecretId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";
    }

    /// <summary>
    /// When Response.Error is present, the result fails with "Tencent Cloud ASR error Code:
    /// Message". Otherwise Response.Result is the transcript, and a missing Result gives success
    /// with empty text. Only malformed JSON is caught.
    /// </summary>
    private static VoiceInputTranscriptionResult ParseResponse(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("Response", out var responseElement))
            {
                return new VoiceInputTranscriptionResult(false, "", "Tencent Cloud ASR response was missing Response.");
            }

            if (responseElement.TryGetProperty("Error", out var errorElement))
            {
                var code = errorElement.TryGetProperty("Code", out var codeElement) ? codeElement.GetString() ?? "" : "";
                var message = errorElement.TryGetProperty("Message", out var messageElement) ? messageElement.GetString() ?? "" : "";
                return new VoiceInputTranscriptionResult(false, "", $"Tencent Cloud ASR error {code}: {message}".Trim());
            }

            var transcript = responseElement.TryGetProperty("Result", out var resultElement) ? resultElement.GetString() ?? "" : "";
            return new VoiceInputTranscriptionResult(true, transcript, "");
        }
        catch (JsonException exception)
        {
            return new VoiceInputTranscriptionResult(false, "", "Tencent Cloud ASR response was invalid JSON: " + exception.Message);
        }
    }

    /// <summary>
    /// "clip.WAV" gives "wav", and a path with no extension also gives "wav"; any other extension
    /// passes through lower-cased.
    /// </summary>
    private static string ResolveVoiceFormat(string audioPath)
    {
        var extension = Path.GetExtension(audioPath).TrimStart('.').ToLowerInvariant();
        return string.IsNullOrWhiteSpace(extension) ? "wav" : extension;
    }

    /// <summary>
    /// After checking the two header tags, the method steps through chunks by their declared sizes.
    /// It takes the byte rate from one tagged chunk and stops at the chunk whose size is the data
    /// length. For example, 960,000 bytes at 32,000 bytes per second is 30 seconds. A parse error,
    /// a missing chunk or a zero rate gives TimeSpan.Zero.
    /// </summary>
    private static TimeSpan TryReadWavDuration(string audioPath)
    {
        try
        {
            using var stream = File.OpenRead(audioPath);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
            if (reader.ReadUInt32() != 0x46464952) return TimeSpan.Zero;
            reader.ReadUInt32();
            if (reader.ReadUInt32() != 0x45564157) return TimeSpan.Zero;
            var byteRate = 0;
            var dataSize = 0;
            while (stream.Position + 8 <= stream.Length)
            {
                var chunkId = reader.ReadUInt32();
                var chunkSize = reader.ReadUInt32();
                if (chunkId == 0x20746D66)
                {
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    byteRate = (int)reader.ReadUInt32();
                    // The four fields just read total 12 bytes, so the rest of the chunk is
                    // skipped to reach the next chunk header.
                    stream.Position += Math.Max(0u, chunkSize - 12u);
                    continue;
                }

                if (chunkId == 0x61746164)
                {
                    dataSize = (int)chunkSize;
                    break;
                }

                stream.Position += chunkSize;
            }

            return byteRate <= 0 || dataSize <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)dataSize / byteRate);
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    private static string Sha256Hex(string value) => ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static byte[] HmacSha256(byte[] key, string value)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Line breaks become spaces, and text is capped at 240 characters plus "..." so the message
    /// stays on one line.
    /// </summary>
    private static string TrimForMessage(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "" : value.ReplaceLineEndings(" ").Trim();
        return trimmed.Length <= 240 ? trimmed : trimmed[..240] + "...";
    }

    /// <summary>
    /// Parse splits the text on newlines, semicolons or commas, and reads each entry as "key:
    /// value" or "key=value", looking for the colon first, for example "SecretId=a; SecretKey=b".
    /// Keys ignore case, unknown keys and entries without a separator are skipped, and a later
    /// duplicate replaces an earlier one. Both values must be non-blank or the result is null.
    /// </summary>
    private sealed record TencentCloudAsrCredentials(string SecretId, string SecretKey)
    {
        public static TencentCloudAsrCredentials? Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var secretId = "";
            var secretKey = "";
            var lines = value.Replace("\r", "\n", StringComparison.Ordinal).Split(['\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var line in lines)
            {
                var separator = line.IndexOf(':', StringComparison.Ordinal);
                if (separator < 0) separator = line.IndexOf('=', StringComparison.Ordinal);
                if (separator < 0) continue;
                var key = line[..separator].Trim();
                var item = line[(separator + 1)..].Trim();
                if (key.Equals("SecretId", StringComparison.OrdinalIgnoreCase)) secretId = item;
                else if (key.Equals("SecretKey", StringComparison.OrdinalIgnoreCase)) secretKey = item;
            }

            return !string.IsNullOrWhiteSpace(secretId) && !string.IsNullOrWhiteSpace(secretKey)
                ? new TencentCloudAsrCredentials(secretId, secretKey)
                : null;
        }
    }
}
