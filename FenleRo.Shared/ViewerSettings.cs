/*
 * Holds the viewer's configuration and stores it as camel-case JSON. Load checks the secure
 * directory, then the older shared directory, then the folder beside the executable. It reads the
 * first file it finds with retries, rewrites legacy server hosts and validates the result. When
 * the file came from a fallback location, or migration changed a host, Load writes it back through
 * Save, which replaces ConfigPath via a temporary file. FileSync keeps Load and Save from
 * overlapping within one process.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenleRo.Shared;
/// <summary>
/// Every property is init-only, so changing a value means building a new instance. The defaults
/// fill any key missing from the JSON: a file holding only a token still gets a 1440-minute audit
/// interval and a 15-second remote poll.
/// </summary>
public sealed class ViewerSettings { public string ServerBaseUrl { get; init; } = "https://support.example"; public string ViewerToken { get; init; } = ""; public int AuditIntervalMinutes { get; init; } = 1440; public int HeartbeatIntervalMinutes { get; init; } = 5; public int RemotePollSeconds { get; init; } = 15; public int ChatPollSeconds { get; init; } = 2; public bool AutoUpdateEnabled { get; init; } = true; public int UpdateCheckIntervalMinutes { get; init; } = 180; public string UpdateChannel { get; init; } = "stable"; public string RustDeskServer { get; init; } = "support.example"; public string RustDeskKey { get; init; } = ""; public string RustDeskPermanentPassword { get; init; } = ""; public string Language { get; init; } = "pl";

    private const string CurrentServerBaseUrl = "https://support.example";
    private const string CurrentRustDeskServer = "support.example";

    /// <summary>
    /// Shared by Load and Save; Load calls Save while holding it, which works because a C# lock can
    /// be re-entered by the same thread.
    /// </summary>
    private static readonly object FileSync = new();

    /// <summary>
    /// Matched case-insensitively, both against the host part of ServerBaseUrl and against the
    /// trimmed RustDeskServer value.
    /// </summary>
    private static readonly HashSet<string> LegacyServerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "helpdesk-old.example",
        "helpdesk.example"
    };

    /// <summary>
    /// The Normalized properties turn blank or whitespace-only values into null and trim the rest;
    /// JsonIgnore keeps them out of the saved file.
    /// </summary>
    [JsonIgnore] public string? NormalizedViewerToken => string.IsNullOrWhiteSpace(ViewerToken) ? null : ViewerToken.Trim();

    [JsonIgnore] public string? NormalizedRustDeskServer => string.IsNullOrWhiteSpace(RustDeskServer) ? null : RustDeskServer.Trim();

    [JsonIgnore] public string? NormalizedRustDeskKey => string.IsNullOrWhiteSpace(RustDeskKey) ? null : RustDeskKey.Trim();

    [JsonIgnore] public string? NormalizedRustDeskPermanentPassword => string.IsNullOrWhiteSpace(RustDeskPermanentPassword) ? null : RustDeskPermanentPassword.Trim();

    [JsonIgnore] public bool HasViewerToken => NormalizedViewerToken is not null;

    [JsonIgnore] public static string ConfigPath => Path.Combine(SharedAppData.SecureDirectoryPath, "viewer.settings.json");

    private static string LegacyConfigPath => Path.Combine(SharedAppData.DirectoryPath, "viewer.settings.json");

    public static ViewerSettings Load()
    {
        lock (FileSync)
        {
            // The order sets precedence: the first existing file wins, so a leftover legacy copy
            // is ignored once the secure file exists.
            var candidates = new[]
            {
                ConfigPath,
                LegacyConfigPath,
                Path.Combine(AppContext.BaseDirectory, "viewer.settings.json")
            };

            foreach (var path in candidates)
            {
                if (!File.Exists(path))
                    continue;

                var loaded = Read(path);
                var settings = MigrateLegacyHosts(loaded);
                settings.Validate();

                // Rewrites when the source was a fallback path or migration produced a new object.
                // ReferenceEquals works because MigrateLegacyHosts returns the same instance when
                // nothing changed.
                if (!string.Equals(path, ConfigPath, StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(loaded, settings))
                {
                    // A permission failure while saving or deleting is swallowed so the loaded
                    // settings are still returned; other IO errors propagate.
                    try
                    {
                        Save(settings);
                        // Only the legacy shared copy is removed after a successful save; the copy
                        // beside the executable stays.
                        if (string.Equals(path, LegacyConfigPath, StringComparison.OrdinalIgnoreCase))
                            File.Delete(LegacyConfigPath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }

                return settings;
            }

            // Reached only when none of the three candidates exists.
            throw new InvalidOperationException("viewer.settings.json was not found.");
        }
    }

    public static void Save(ViewerSettings settings)
    {
        // Validating before the lock means invalid settings throw without touching the disk.
        settings.Validate();
        lock (FileSync)
        {
            SharedAppData.EnsureDirectory();
            SharedAppData.EnsureSecureDirectory();

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            });
            // Process id plus a GUID gives each writer its own temp name, so concurrent saves do
            // not write into the same partial file; the move then puts a complete file at
            // ConfigPath.
            var tempPath = $"{ConfigPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, ConfigPath, overwrite: true);
            }
            finally
            {
                // Only finds a file if the write or the move failed, and removes that leftover.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
    }

    private static ViewerSettings Read(string path)
    {
        Exception? lastError = null;
        // Up to three attempts with a 25 ms pause after each of the first two failures, covering a
        // file briefly held or being replaced by another writer.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets another process's Save move a new file over
                // this path while it is open here.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON literal null deserialises to null and throws here; that exception type is
                // outside the retry filter, so it escapes at once.
                return JsonSerializer.Deserialize<ViewerSettings>(stream, options)
                    ?? throw new InvalidOperationException("Settings file is empty: " + path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                lastError = ex;
                if (attempt < 2)
                    Thread.Sleep(25);
            }
        }

        // lastError carries the third attempt's failure as the inner exception.
        throw new InvalidOperationException("Could not read settings file: " + path, lastError);
    }

    private static ViewerSettings MigrateLegacyHosts(ViewerSettings settings)
    {
        var serverBaseUrl = settings.ServerBaseUrl;
        var rustDeskServer = settings.RustDeskServer;
        var changed = false;

        if (Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var serverUri) && LegacyServerHosts.Contains(serverUri.Host))
        {
            serverBaseUrl = CurrentServerBaseUrl;
            changed = true;
        }

        // RustDeskServer holds a bare host, so it is compared after trimming rather than parsed as
        // a URI.
        if (LegacyServerHosts.Contains(rustDeskServer.Trim()))
        {
            rustDeskServer = CurrentRustDeskServer;
            changed = true;
        }

        if (!changed)
            return settings;

        // Copies every property because init-only setters allow no mutation. A property added to
        // the class must be added here too, or migration resets it to its default.
        return new ViewerSettings
        {
            ServerBaseUrl = serverBaseUrl,
            ViewerToken = settings.ViewerToken,
            AuditIntervalMinutes = settings.AuditIntervalMinutes,
            HeartbeatIntervalMinutes = settings.HeartbeatIntervalMinutes,
            RemotePollSeconds = settings.RemotePollSeconds,
            ChatPollSeconds = settings.ChatPollSeconds,
            AutoUpdateEnabled = settings.AutoUpdateEnabled,
            UpdateCheckIntervalMinutes = settings.UpdateCheckIntervalMinutes,
            UpdateChannel = settings.UpdateChannel,
            RustDeskServer = rustDeskServer,
            RustDeskKey = settings.RustDeskKey,
            RustDeskPermanentPassword = settings.RustDeskPermanentPassword,
            Language = settings.Language
        };
    }

    public void Validate()
    {
        if (!Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var serverUri)
            || !string.Equals(serverUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(serverUri.Host)
            || !string.IsNullOrEmpty(serverUri.UserInfo))
            throw new InvalidOperationException("ServerBaseUrl must be an absolute HTTPS address without embedded credentials.");
        // Minimums: one minute for audit and heartbeat, 5 seconds for remote polling, 1 second for
        // chat and 15 minutes between update checks.
        if (AuditIntervalMinutes < 1)
            throw new InvalidOperationException("AuditIntervalMinutes must be greater than zero.");
        if (HeartbeatIntervalMinutes < 1)
            throw new InvalidOperationException("HeartbeatIntervalMinutes must be greater than zero.");
        if (RemotePollSeconds < 5)
            throw new InvalidOperationException("RemotePollSeconds must be at least 5.");
        if (ChatPollSeconds < 1)
            throw new InvalidOperationException("ChatPollSeconds must be at least 1.");
        if (UpdateCheckIntervalMinutes < 15)
            throw new InvalidOperationException("UpdateCheckIntervalMinutes must be at least 15.");
    }
}
