/*
 * Checks the server for a newer Windows installer for this process architecture, downloads and
 * verifies it, and hands it to a separate updater process. CheckAndStartUpdateAsync drives the
 * flow: it takes a cross-process execution lock, fetches the manifest, then runs ValidateManifest,
 * DownloadInstallerAsync, a hash check and StartUpdater in that order. ValidateManifest must come
 * before the download, because the download reads SizeBytes as non-null. StartUpdater releases the
 * lock only after the updater process has started, then waits for it to signal through a named
 * event.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FenleRo.Shared;

public sealed class ViewerUpdater
{
    private ViewerSettings settings;
    private GalroTorApiClient apiClient;
    private HttpClient httpClient;
    /// <summary>
    /// 600 MiB, that is 629,145,600 bytes. ValidateManifest rejects manifests that declare more.
    /// </summary>
    private const long MaxInstallerSizeBytes = 600L * 1024 * 1024;

    public ViewerUpdater(ViewerSettings settings, GalroTorApiClient apiClient, HttpClient httpClient)
    {
        this.settings = settings;
        this.apiClient = apiClient;
        this.httpClient = httpClient;
    }

    /// <summary>
    /// Returns true when an update was handed off or another update process already holds the lock.
    /// Returns false when auto-update is off or no newer installer exists. Validation, download and
    /// start failures surface as exceptions.
    /// </summary>
    public async Task<bool> CheckAndStartUpdateAsync(
        CancellationToken cancellationToken = default,
        int? commandId = null,
        bool writeNoUpdateStatus = false)
    {
        if (!settings.AutoUpdateEnabled)
        {
            return false;
        }

        using ViewerUpdateExecutionLock? executionLock = ViewerUpdateExecutionLock.TryAcquire();
        // TryAcquire yields null when the lock is held elsewhere. The using disposes the lock on
        // every exit path.
        if (executionLock is null)
        {
            ViewerLogger.Info("Another fenleRo update process is active; skipping duplicate update request.");
            if (writeNoUpdateStatus)
            {
                ViewerUpdateStatusStore.Write("already_running", ViewerBuildInfo.Version, commandId: commandId, source: "service");
            }
            return true;
        }

        // Unlisted architectures fall back to the lowercased enum name, e.g. Arm becomes "arm".
        string architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
        };

        ViewerUpdateManifest? manifest = await apiClient.GetUpdateManifestAsync(
            "windows",
            architecture,
            ViewerBuildInfo.Version,
            cancellationToken);

        // The status file is written only when the caller asks for it, so background checks leave
        // the previous status in place.
        if (manifest is null || !manifest.HasInstaller || !manifest.IsNewerThan(ViewerBuildInfo.Version))
        {
            if (writeNoUpdateStatus)
            {
                ViewerUpdateStatusStore.Write("no_update", ViewerBuildInfo.Version, manifest?.Version, commandId: commandId, source: "manual");
            }
            return false;
        }

        ViewerLogger.Info($"Update available: {ViewerBuildInfo.Version} -> {manifest.Version} ({manifest.Architecture}).");

        Uri installerUri = ValidateManifest(manifest);
        string installerPath = await DownloadInstallerAsync(manifest, installerUri, cancellationToken);
        // Re-hashes the file at the returned path, including a reused earlier download, just
        // before it is passed to the updater.
        VerifyInstallerHash(installerPath, manifest);

        ViewerUpdateStatusStore.Write("starting", ViewerBuildInfo.Version, manifest.Version, commandId: commandId, source: "service");
        StartUpdater(installerPath, manifest, commandId, executionLock);
        return true;
    }

    /// <summary>
    /// Downloads into a ".partial" file next to the final name and moves it into place only once
    /// its size and SHA-256 match, so the final name never holds a half-written installer. A short
    /// partial survives a failed attempt, and the next run resumes it with a Range request.
    /// </summary>
    private async Task<string> DownloadInstallerAsync(
        ViewerUpdateManifest manifest,
        Uri installerUri,
        CancellationToken cancellationToken)
    {
        string installerDirectory = SecureUpdateStorage.EnsureInstallerDirectory();
        string extension = Path.GetExtension(installerUri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".exe";
        }

        string fileName = $"fenleRo-Setup-{manifest.Architecture}-{manifest.Version}{extension}";
        string destination = Path.Combine(installerDirectory, fileName);
        string partialDestination = destination + ".partial";
        // The null-forgiving access depends on ValidateManifest having already rejected a missing
        // or non-positive size.
        long expectedSize = manifest.SizeBytes!.Value;

        // An installer from an earlier run is reused only if both its size and its hash match.
        // Otherwise it is deleted and fetched again.
        if (File.Exists(destination))
        {
            long existingSize = new FileInfo(destination).Length;
            if (existingSize == expectedSize && InstallerHashMatches(destination, manifest))
            {
                ViewerLogger.Info($"Using already downloaded update installer: {destination}");
                return destination;
            }

            File.Delete(destination);
        }

        // A partial that is already larger than the expected size can never become valid by
        // appending, so it is discarded before any resume.
        if (File.Exists(partialDestination) && new FileInfo(partialDestination).Length > expectedSize)
        {
            File.Delete(partialDestination);
        }

        // At most two passes are made. The second pass exists for a server that answers 416 to a
        // resume: the partial is deleted and the next pass starts from byte zero.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            long existingSize = File.Exists(partialDestination) ? new FileInfo(partialDestination).Length : 0;
            // A partial already at full size, e.g. 1,000 of 1,000 bytes, is verified and moved
            // without any request.
            if (existingSize == expectedSize)
            {
                if (!InstallerHashMatches(partialDestination, manifest))
                {
                    File.Delete(partialDestination);
                    throw new InvalidOperationException("Downloaded fenleRo update failed SHA-256 verification.");
                }

                File.Move(partialDestination, destination, overwrite: true);
                return destination;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, installerUri);
            if (existingSize > 0)
            {
                // Example: with 400 of 1,000 bytes on disk, the request carries "Range:
                // bytes=400-".
                request.Headers.Range = new RangeHeaderValue(existingSize, null);
                ViewerLogger.Info($"Resuming update download at byte {existingSize} of {expectedSize}.");
            }

            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && existingSize > 0)
            {
                File.Delete(partialDestination);
                continue;
            }

            response.EnsureSuccessStatusCode();

            // A resume counts only if the server answers 206 starting at exactly the requested
            // offset. A 200 means the full body is coming, so FileMode.Create overwrites the
            // partial.
            bool isResuming = existingSize > 0
                && response.StatusCode == System.Net.HttpStatusCode.PartialContent
                && response.Content.Headers.ContentRange?.From == existingSize;

            // A 206 at any other offset, or in reply to a request with no Range header, cannot be
            // appended correctly, so the partial is dropped.
            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent && !isResuming)
            {
                File.Delete(partialDestination);
                throw new InvalidOperationException("Update server returned an invalid byte range.");
            }

            if (existingSize > 0 && !isResuming)
            {
                ViewerLogger.Info("Update server did not resume the download; downloading the installer again.");
                existingSize = 0;
            }

            using Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using FileStream output = new FileStream(
                partialDestination,
                isResuming ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            await responseStream.CopyToAsync(output, 128 * 1024, cancellationToken);
            await output.FlushAsync(cancellationToken);
            // Closed explicitly because the file was opened with FileShare.None, and the length
            // check, hash read and move below need it released. The later using disposal then does
            // nothing.
            output.Dispose();

            long actualSize = new FileInfo(partialDestination).Length;
            // Short files are kept so the next update attempt resumes them. Oversized ones are
            // deleted because they can't be resumed.
            if (actualSize != expectedSize)
            {
                if (actualSize > expectedSize)
                {
                    File.Delete(partialDestination);
                }

                throw new InvalidOperationException(
                    $"Downloaded fenleRo update has invalid size. Expected {expectedSize}, got {actualSize}. " +
                    "An incomplete download will be resumed during the next update attempt.");
            }

            if (!InstallerHashMatches(partialDestination, manifest))
            {
                File.Delete(partialDestination);
                throw new InvalidOperationException("Downloaded fenleRo update failed SHA-256 verification.");
            }

            File.Move(partialDestination, destination, overwrite: true);
            return destination;
        }

        throw new InvalidOperationException("Could not restart the fenleRo update download after an invalid byte range.");
    }

    /// <summary>
    /// Each check throws instead of returning false, so CheckAndStartUpdateAsync stops before any
    /// download. The URL must be HTTPS and share its host, compared case-insensitively, with
    /// ServerBaseUrl. The size must be 1 byte to 600 MiB, and the hash must be 64 hex digits.
    /// </summary>
    internal Uri ValidateManifest(ViewerUpdateManifest manifest)
    {
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out Uri? installerUri))
        {
            throw new InvalidOperationException("Update manifest has invalid installer URL.");
        }

        if (!string.Equals(installerUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Update manifest installer URL must use HTTPS.");
        }

        Uri serverUri = new Uri(settings.ServerBaseUrl.TrimEnd('/'));
        if (!string.Equals(installerUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Update manifest installer URL host is not trusted.");
        }

        if (manifest.SizeBytes is null or <= 0 or > MaxInstallerSizeBytes)
        {
            throw new InvalidOperationException("Update manifest installer size is invalid.");
        }

        if (!IsSha256Hex(manifest.Sha256))
        {
            throw new InvalidOperationException("Update manifest must include a valid SHA-256 hash.");
        }

        return installerUri;
    }

    private static void VerifyInstallerHash(string installerPath, ViewerUpdateManifest manifest)
    {
        if (!InstallerHashMatches(installerPath, manifest))
        {
            throw new InvalidOperationException("Downloaded fenleRo update failed SHA-256 verification.");
        }
    }

    /// <summary>
    /// Both sides are normalized to lowercase hex, so an uppercase manifest hash still matches.
    /// FixedTimeEquals returns false outright when the lengths differ.
    /// </summary>
    internal static bool InstallerHashMatches(string installerPath, ViewerUpdateManifest manifest)
    {
        using FileStream stream = File.OpenRead(installerPath);
        using SHA256 sha256 = SHA256.Create();
        string actual = Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
        string expected = manifest.Sha256.Trim().ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(actual),
            System.Text.Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// Surrounding whitespace is ignored, matching the Trim in InstallerHashMatches, and letters
    /// may be either case.
    /// </summary>
    internal static bool IsSha256Hex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64)
        {
            return false;
        }

        string hash = value.Trim();
        foreach (char ch in hash)
        {
            bool isHex = ch is >= '0' and <= '9'
                or >= 'a' and <= 'f'
                or >= 'A' and <= 'F';
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs the updater from a copy named after the target version in the persisted updater
    /// directory. It passes the installer path, install root, both versions, the installer
    /// arguments and the ready-event name on the command line.
    /// </summary>
    private static void StartUpdater(
        string installerPath,
        ViewerUpdateManifest manifest,
        int? commandId,
        ViewerUpdateExecutionLock executionLock)
    {
        string persistedUpdaterDirectory = SecureUpdateStorage.EnsureUpdaterDirectory();
        string updaterPath = FindUpdaterExecutable();
        string persistedUpdaterPath = Path.Combine(persistedUpdaterDirectory, $"FenleRo.Updater-{manifest.Version}.exe");
        File.Copy(updaterPath, persistedUpdaterPath, overwrite: true);

        string installRoot = ResolveInstallRoot();
        // Silent arguments are joined with "|" into one value. The default becomes
        // /VERYSILENT|/SUPPRESSMSGBOXES|/NORESTART, which has no spaces and so passes unquoted.
        string installerArgs = manifest.SilentArgs.Length > 0
            ? string.Join("|", manifest.SilentArgs)
            : "/VERYSILENT|/SUPPRESSMSGBOXES|/NORESTART";

        // A fresh GUID for each launch gives every handoff its own event. The event is created
        // before the process starts so the updater can open it by name, and manual reset keeps it
        // signaled once set.
        string lockReadyEventName = $"Global\\jalraNix.FenleRo.UpdateReady.{Guid.NewGuid():N}";
        using EventWaitHandle lockReadyEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.ManualReset,
            lockReadyEventName);

        string arguments =
            $"--installer {QuoteArgument(installerPath)} " +
            $"--install-root {QuoteArgument(installRoot)} " +
            $"--current-version {QuoteArgument(ViewerBuildInfo.Version)} " +
            $"--target-version {QuoteArgument(manifest.Version)} " +
            $"--installer-args {QuoteArgument(installerArgs)} " +
            $"--lock-ready-event {QuoteArgument(lockReadyEventName)}";
        if (commandId is not null)
        {
            arguments += $" --command-id {commandId.Value}";
        }

        ViewerLogger.Info("Starting guarded fenleRo updater: " + persistedUpdaterPath);

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = persistedUpdaterPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = persistedUpdaterDirectory
        };

        using Process process = Process.Start(startInfo) 
            ?? throw new InvalidOperationException("Could not start the guarded fenleRo updater.");

        // Released before waiting so the updater process can take the lock. The event the updater
        // sets confirms that it did.
        executionLock.Release();

        // If 15 seconds pass with no signal, the error reports the updater's exit code when it has
        // already quit.
        if (!lockReadyEvent.WaitOne(TimeSpan.FromSeconds(15)))
        {
            throw new InvalidOperationException(process.HasExited
                ? $"Updater exited with code {process.ExitCode}."
                : "Updater did not confirm the update lock.");
        }
    }

    /// <summary>
    /// Candidates are tried in order: next to this executable, a sibling Updater folder, then
    /// Updater under the install root. Each path is normalized before the existence check.
    /// </summary>
    private static string FindUpdaterExecutable()
    {
        string appDirectory = AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(appDirectory, "FenleRo.Updater.exe"),
            Path.Combine(appDirectory, "..", "Updater", "FenleRo.Updater.exe"),
            Path.Combine(ResolveInstallRoot(), "Updater", "FenleRo.Updater.exe")
        };

        return candidates
            .Select(Path.GetFullPath)
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("FenleRo.Updater.exe was not found.");
    }

    /// <summary>
    /// The trailing separator is trimmed so that DirectoryInfo.Name is the last folder. For
    /// example, C:\App\Service\ gives Name "Service" and returns C:\App. Any other folder name is
    /// treated as the root itself.
    /// </summary>
    private static string ResolveInstallRoot()
    {
        DirectoryInfo appDirectory = new DirectoryInfo(
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));

        if (appDirectory.Name is "Service" or "Tray" or "Updater")
        {
            return appDirectory.Parent?.FullName ?? appDirectory.FullName;
        }

        return appDirectory.FullName;
    }

    /// <summary>
    /// Adds double quotes only when the value holds a space or a quote, and escapes inner quotes
    /// with a backslash. For example, C:\Program Files\x becomes "C:\Program Files\x". An empty
    /// value becomes "" so the option still receives an argument.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        if (!value.Contains(' ') && !value.Contains('"'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}
