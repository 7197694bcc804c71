/*
 * Keeps each named secret in its own file, encrypted with Windows DPAPI for the current user, so
 * only that user account can decrypt it. The file name is the lower-case hex SHA-256 of the
 * trimmed credential name plus ".bin". The name never appears on disk, and names that differ only
 * by surrounding whitespace share one file. SaveAsync overwrites any earlier file, and ReadAsync
 * returns empty text for a blank name or a missing file.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CodexWatchdog.App.VoiceInput;

[SupportedOSPlatform("windows")]
public sealed class DpapiVoiceInputSecretStore(string directory) : IVoiceInputSecretStore
{
    public async Task SaveAsync(string credentialName, string secret, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(credentialName))
        {
            throw new InvalidOperationException("Credential name is required.");
        }

        Directory.CreateDirectory(directory);
        var bytes = Encoding.UTF8.GetBytes(secret);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(ResolvePath(credentialName), protectedBytes, cancellationToken);
    }

    public async Task<string> ReadAsync(string credentialName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(credentialName))
        {
            return "";
        }

        var path = ResolvePath(credentialName);
        if (!File.Exists(path))
        {
            return "";
        }

        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        // Throws CryptographicException when another user protected the file or the file is
        // damaged; nothing here catches it.
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    private string ResolvePath(string credentialName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(credentialName.Trim()));
        return Path.Combine(directory, Convert.ToHexString(hash).ToLowerInvariant() + ".bin");
    }
}
