/*
 * Contract for fetching a tool package from a URI as an in-memory byte array, with cancellation
 * support.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public interface IToolPackageDownloader
{
    Task<byte[]> DownloadAsync(Uri packageUri, CancellationToken cancellationToken);
}
