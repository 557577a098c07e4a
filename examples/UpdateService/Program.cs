// Example: one round of what the system service does with a manual update request from the tray.
using FenleRo.Shared;

namespace FenleRo.UpdateService;

static class Program
{
    static async Task<int> Main()
    {
        if (!ViewerUpdateRequestStore.TryConsume(out var request))
        {
            Console.WriteLine("No update request.");
            return 0;
        }

        Console.WriteLine($"Update request {request.RequestId} from {request.RequestedBy}.");
        ViewerUpdateStatusStore.Write("checking", source: "service");
        try
        {
            var settings = ViewerSettings.Load();
            using var httpClient = new HttpClient();
            var apiClient = new GalroTorApiClient(httpClient, settings);
            var updater = new ViewerUpdater(settings, apiClient, httpClient);
            var started = await updater.CheckAndStartUpdateAsync(writeNoUpdateStatus: true);
            Console.WriteLine(started ? "Update started (or already running)." : "No update to install.");
        }
        catch (Exception ex)
        {
            ViewerUpdateStatusStore.Write("failed", errorMessage: ex.Message, source: "service");
            ViewerLogger.Error(ex, "Manual update failed");
            Console.WriteLine("Update failed: " + ex.Message);
        }

        Console.WriteLine(File.ReadAllText(ViewerUpdateStatusStore.Path));
        return 0;
    }
}
