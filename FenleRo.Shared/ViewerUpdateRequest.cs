/*
 * Passes a manual update request between processes through a JSON file in the shared app-data
 * directory, and records update progress in a second JSON file there. RequestManualUpdate writes
 * the request and then a "requested" status. TryConsume reads the request back and deletes the
 * file, so each request is picked up once. ViewerUpdateStatusStore.Write overwrites the status
 * file with the latest state, and ViewerBuildInfo.Version supplies the current version to both.
 */
using System.Text.Json;

namespace FenleRo.Shared;

public sealed class ViewerUpdateRequest
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no dashes.
    /// </summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");
    public string RequestedBy { get; init; } = "tray";
    public string SourceVersion { get; init; } = ViewerBuildInfo.Version;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public static class ViewerUpdateRequestStore
{
    public static string Path => System.IO.Path.Combine(
        FenleRo.Shared.SharedAppData.DirectoryPath,
        "update-request.json");

    public static ViewerUpdateRequest RequestManualUpdate()
    {
        FenleRo.Shared.SharedAppData.EnsureDirectory();
        var request = new ViewerUpdateRequest();
        File.WriteAllText(Path, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        ViewerUpdateStatusStore.Write("requested", source: request.RequestedBy);
        return request;
    }

    /// <summary>
    /// Returns false only when no request file exists. Once a file is present it returns true even
    /// if the JSON cannot be read, and substitutes a default request whose RequestedBy is
    /// "unknown".
    /// </summary>
    public static bool TryConsume(out ViewerUpdateRequest request)
    {
        request = new ViewerUpdateRequest { RequestedBy = "unknown" };
        if (!File.Exists(Path))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(Path);
            request = JsonSerializer.Deserialize<ViewerUpdateRequest>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new ViewerUpdateRequest { RequestedBy = "unknown" };
        }
        catch
        {
            request = new ViewerUpdateRequest { RequestedBy = "unknown" };
        }
        finally
        {
            // Deleting in finally, with its own errors ignored, means a malformed request is
            // consumed like a valid one instead of being read again on the next check.
            try { File.Delete(Path); } catch { }
        }

        return true;
    }
}

public static class ViewerUpdateStatusStore
{
    public static string Path => System.IO.Path.Combine(
        FenleRo.Shared.SharedAppData.DirectoryPath,
        "update-status.json");

    /// <summary>
    /// Each call replaces the whole file, so only the latest status survives. A null currentVersion
    /// falls back to this build's version.
    /// </summary>
    public static void Write(
        string status,
        string? currentVersion = null,
        string? targetVersion = null,
        string? errorMessage = null,
        int? commandId = null,
        string? rollbackPath = null,
        string? source = null)
    {
        try
        {
            FenleRo.Shared.SharedAppData.EnsureDirectory();
            var payload = new
            {
                status,
                currentVersion = currentVersion ?? ViewerBuildInfo.Version,
                targetVersion,
                commandId,
                errorMessage,
                rollbackPath,
                source,
                timestampUtc = DateTimeOffset.UtcNow
            };

            File.WriteAllText(
                Path,
                JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Status reporting must not cause updater or rollback failure.
        }
    }
}

public static class ViewerBuildInfo
{
    public const string Version = "1.0.2";
}
