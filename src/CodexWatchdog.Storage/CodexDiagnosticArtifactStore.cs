/*
 * Writes a rendered diagnostic package to a Markdown file named by its package ID under a fixed
 * root. It returns a record holding the writer's package hash and a SHA-256 of the written bytes.
 * Export is idempotent: an existing file with identical bytes is accepted, while a different one
 * raises IOException. New content goes to a uniquely named temporary file that is moved into place
 * without overwriting, so an export racing for the same ID either wins or is checked against the
 * winner.
 */
using System.Security.Cryptography;
using System.Text;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class CodexDiagnosticArtifactStore : ICodexDiagnosticArtifactStore
{
    /// <summary>
    /// Without a byte-order mark, the hashed bytes are exactly the UTF-8 form of the Markdown text.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private readonly string _rootPath;

    public CodexDiagnosticArtifactStore(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("Diagnostic artifact root is required.", nameof(rootPath));

        // A full path with no trailing separator compares directly with Path.GetDirectoryName
        // output in the root check.
        _rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
    }

    public async Task<CodexDiagnosticArtifact> ExportAsync(
        CodexDiagnosticPackage package,
        CancellationToken cancellationToken)
    {
        var document = CodexDiagnosticPackageWriter.Write(package);
        var markdownBytes = Utf8WithoutBom.GetBytes(document.Markdown);
        var artifactSha256 = Convert.ToHexString(SHA256.HashData(markdownBytes));
        Directory.CreateDirectory(_rootPath);

        var packagePath = Path.GetFullPath(Path.Combine(_rootPath, package.PackageId + ".md"));
        // This rejects IDs whose separators or '..' place the file anywhere but directly in the
        // root; for example, ID "a/b" yields directory root/a, not root.
        if (!string.Equals(Path.GetDirectoryName(packagePath), _rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Diagnostic artifact escaped its configured root.");
        }

        if (File.Exists(packagePath))
        {
            await EnsureExistingMatchesAsync(packagePath, artifactSha256, cancellationToken);
            return CreateArtifact(package, document, artifactSha256, packagePath);
        }

        var temporaryPath = packagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, markdownBytes, cancellationToken);
            try
            {
                File.Move(temporaryPath, packagePath, overwrite: false);
            }
            catch (IOException) when (File.Exists(packagePath))
            {
                await EnsureExistingMatchesAsync(packagePath, artifactSha256, cancellationToken);
            }
        }
        finally
        {
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }

        // Re-reading after the move confirms that the returned hash matches what is actually on
        // disk.
        await EnsureExistingMatchesAsync(packagePath, artifactSha256, cancellationToken);
        return CreateArtifact(package, document, artifactSha256, packagePath);
    }

    private static CodexDiagnosticArtifact CreateArtifact(
        CodexDiagnosticPackage package,
        CodexDiagnosticPackageDocument document,
        string artifactSha256,
        string packagePath)
    {
        return new CodexDiagnosticArtifact(
            package.PackageId,
            document.PackageSha256,
            artifactSha256,
            packagePath);
    }

    private static async Task EnsureExistingMatchesAsync(
        string packagePath,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(packagePath, cancellationToken);
        var observedSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(observedSha256, expectedSha256, StringComparison.Ordinal))
        {
            throw new IOException("A different diagnostic artifact already exists for this package ID.");
        }
    }
}
