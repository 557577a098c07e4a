/*
 * Drives ViewerUpdater.CheckAndStartUpdateAsync against a RecordingHandler, then checks the
 * recorded requests and the files left in the installer folder. The handler answers
 * /api/agent/update-manifest with a manifest and passes every other request to a per-test
 * installer function. Run builds that manifest from a fixed 1000-byte installer, with parameters
 * that spoil its URL, size or hash. The constructor clears leftover installer files. Dispose
 * restores the status file, log and lock file from byte backups taken at construction, and removes
 * the update folder if it did not exist before.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using FenleRo.Shared;
using Xunit;

namespace FenleRo.Tests;

/// <summary>
/// Runs the update check up to the point where it looks for FenleRo.Updater.exe, which is absent
/// here, so every successful download ends in FileNotFoundException.
/// </summary>
[Collection("SharedData")]
public sealed class ViewerUpdaterTests : IDisposable
{
    private static readonly ViewerSettings Settings = new() { ServerBaseUrl = "https://help.test" };
    /// <summary>
    /// The (byte) cast wraps, so the bytes run 0..255 and repeat; for example i=256 gives 0. A
    /// misplaced range would therefore change the content.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
    private static readonly string Destination = Path.Combine(SecureUpdateStorage.InstallerDirectory, "fenleRo-Setup-x64-9.9.9.exe");
    /// <summary>
    /// An unfinished download sits under this name; a finished one leaves only Destination.
    /// </summary>
    private static readonly string Partial = Destination + ".partial";
    private readonly bool _updatesFolderExisted = Directory.Exists(SecureUpdateStorage.DirectoryPath);
    /// <summary>
    /// A null value marks a file that was absent, which Dispose deletes instead of rewriting.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _backups = new[] { ViewerUpdateStatusStore.Path, ViewerLogger.LogFile, ViewerUpdateExecutionLock.DefaultLockPath }
        .ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);

    public ViewerUpdaterTests() => DeleteInstallerFiles();

    public void Dispose()
    {
        DeleteInstallerFiles();
        foreach (var backup in _backups)
        {
            if (backup.Value is not null)
                File.WriteAllBytes(backup.Key, backup.Value);
            else if (File.Exists(backup.Key))
                File.Delete(backup.Key);
        }

        // The recursive delete also removes whatever the updater created inside the folder.
        if (!_updatesFolderExisted && Directory.Exists(SecureUpdateStorage.DirectoryPath))
            Directory.Delete(SecureUpdateStorage.DirectoryPath, true);
    }

    private static void DeleteInstallerFiles()
    {
        foreach (var path in new[] { Destination, Partial })
            if (File.Exists(path))
                File.Delete(path);
    }

    /// <summary>
    /// Gives upper-case hex without dashes; the success tests send it as the manifest hash.
    /// </summary>
    private static string Sha(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    /// <summary>
    /// Size and hash default to the real installer's values; hash false sends a null Sha256 even if
    /// sha256 is given.
    /// </summary>
    private static RecordingHandler Run(Func<HttpRequestMessage, HttpResponseMessage> installer, string url = "https://help.test/updates/setup.exe",
        long? size = 1000, string? sha256 = null, bool hash = true)
    {
        var manifest = new ViewerUpdateManifest
        {
            Architecture = "x64", Version = "9.9.9", Url = url, SizeBytes = size, Sha256 = hash ? sha256 ?? Sha(Installer) : null
        };
        // Only the request path decides the answer, and the tests treat Requests[0] as the
        // manifest fetch.
        return new RecordingHandler(request => request.RequestUri!.AbsolutePath == "/api/agent/update-manifest"
            ? RecordingHandler.Json(HttpStatusCode.OK, JsonSerializer.Serialize(manifest))
            : installer(request));
    }

    private static Task<bool> CheckAsync(RecordingHandler handler)
    {
        // One HttpClient serves both the API client and the download, so the handler records every
        // request.
        var httpClient = new HttpClient(handler);
        return new ViewerUpdater(Settings, new GalroTorApiClient(httpClient, Settings), httpClient).CheckAndStartUpdateAsync();
    }

    private static HttpResponseMessage Bytes(HttpStatusCode status, byte[] data) => new(status) { Content = new ByteArrayContent(data) };

    /// <summary>
    /// Each row spoils one manifest field: the scheme, the host, the size or the hash.
    /// </summary>
    [Theory]
    [InlineData("http://help.test/updates/setup.exe", 1000L, true, "Update manifest installer URL must use HTTPS.")]
    [InlineData("https://evil.test/updates/setup.exe", 1000L, true, "Update manifest installer URL host is not trusted.")]
    [InlineData("https://help.test/updates/setup.exe", 0L, true, "Update manifest installer size is invalid.")]
    [InlineData("https://help.test/updates/setup.exe", 1000L, false, "Update manifest must include a valid SHA-256 hash.")]
    public async Task UnsafeManifest_IsRefusedBeforeDownload(string url, long size, bool hash, string error)
    {
        // The installer function throws if called, and Assert.Single below shows only the manifest
        // was fetched, so the check happens before any download.
        var handler = Run(_ => throw new InvalidOperationException("installer requested"), url, size, hash: hash);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAsync(handler));

        Assert.Equal(error, ex.Message);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task PartialFile_IsResumedWithRange()
    {
        Directory.CreateDirectory(SecureUpdateStorage.InstallerDirectory);
        // With 400 of the 1000 bytes already on disk, the resume must ask for bytes=400- and
        // append the other 600.
        File.WriteAllBytes(Partial, Installer.Take(400).ToArray());
        var handler = Run(_ =>
        {
            var response = Bytes(HttpStatusCode.PartialContent, Installer.Skip(400).ToArray());
            // A Content-Range of 400-999/1000 describes the 600 bytes being returned.
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(400, 999, 1000);
            return response;
        });

        await Assert.ThrowsAsync<FileNotFoundException>(() => CheckAsync(handler));

        Assert.Equal("bytes=400-", handler.Requests[1].Range);
        Assert.Equal(Installer, File.ReadAllBytes(Destination));
        Assert.False(File.Exists(Partial));
    }

    [Fact]
    public async Task RangeNotSatisfiable_RestartsFromZeroOnce()
    {
        Directory.CreateDirectory(SecureUpdateStorage.InstallerDirectory);
        // The handler answers any ranged request with 416 and a plain one with the whole file.
        File.WriteAllBytes(Partial, new byte[400]);
        var handler = Run(request => request.Headers.Range is null
            ? Bytes(HttpStatusCode.OK, Installer)
            : new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));

        await Assert.ThrowsAsync<FileNotFoundException>(() => CheckAsync(handler));

        // After the manifest come exactly one ranged request, then one with no Range header, and
        // no further retries.
        Assert.Equal(new[] { "bytes=400-", null }, handler.Requests.Skip(1).Select(r => r.Range));
        Assert.Equal(Installer, File.ReadAllBytes(Destination));
    }

    [Fact]
    public async Task LinkInPlaceOfTheUpdateFolder_IsReplacedNotFollowed()
    {
        var aside = SecureUpdateStorage.DirectoryPath + ".aside";
        var target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenlero-link-" + Guid.NewGuid().ToString("N"))).FullName;
        if (_updatesFolderExisted)
            Directory.Move(SecureUpdateStorage.DirectoryPath, aside);
        try
        {
            // Replaces the update folder with a link to an empty temp folder; WaitForExit makes
            // sure the link exists before the check.
            Process.Start("ln", $"-s \"{target}\" \"{SecureUpdateStorage.DirectoryPath}\"")!.WaitForExit();

            await Assert.ThrowsAsync<FileNotFoundException>(() => CheckAsync(Run(_ => Bytes(HttpStatusCode.OK, Installer))));

            // The path must end up a real directory holding the download, while the link's target
            // stays empty.
            Assert.False(new DirectoryInfo(SecureUpdateStorage.DirectoryPath).Attributes.HasFlag(FileAttributes.ReparsePoint));
            Assert.Equal(Installer, File.ReadAllBytes(Destination));
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }
        finally
        {
            var updates = new DirectoryInfo(SecureUpdateStorage.DirectoryPath);
            // A real directory is deleted recursively; a leftover link is removed without touching
            // its target.
            updates.Delete(!updates.Attributes.HasFlag(FileAttributes.ReparsePoint));
            if (_updatesFolderExisted)
                Directory.Move(aside, SecureUpdateStorage.DirectoryPath);
            Directory.Delete(target, true);
        }
    }

    [Fact]
    public async Task OversizedDownload_IsDeleted()
    {
        // The download is 1010 bytes against a declared 1000, which matches the expected and
        // actual sizes in the message.
        var handler = Run(_ => Bytes(HttpStatusCode.OK, Installer.Concat(new byte[10]).ToArray()));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAsync(handler));

        Assert.StartsWith("Downloaded fenleRo update has invalid size. Expected 1000, got 1010.", ex.Message);
        Assert.False(File.Exists(Partial));
        Assert.False(File.Exists(Destination));
    }

    [Fact]
    public async Task HashMismatch_IsRefusedAndRemoved()
    {
        // The manifest carries the hash of 1000 zero bytes, so the correct download fails
        // verification.
        var handler = Run(_ => Bytes(HttpStatusCode.OK, Installer), sha256: Sha(new byte[1000]));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAsync(handler));

        Assert.Equal("Downloaded fenleRo update failed SHA-256 verification.", ex.Message);
        Assert.False(File.Exists(Partial));
        Assert.False(File.Exists(Destination));
    }
}
