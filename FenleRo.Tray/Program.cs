/*
 * Runs the tray app in one of two modes. With "--apply-settings <path>" it writes settings from a
 * JSON file, needs administrator rights and reports the result as an exit code. Otherwise a named
 * mutex allows one tray instance per session. A later launch only signals the running instance
 * through a named event, then exits. The first instance logs unhandled exceptions, loads settings,
 * builds the collector and API client, and runs the tray context.
 */
using System.Security.Principal;
using System.Text.Json;
using FenleRo.Shared;

namespace FenleRo.Tray;

internal static class Program
{
    private const string TrayMutexName = @"Local\mITDeskViewerTray";
    private const string ShowStatusEventName = @"Local\mITDeskViewerTrayShowStatus";

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // The option may appear anywhere in args, in any letter case. Its path is read from the
        // argument right after it.
        var settingsOption = Array.FindIndex(args, arg => string.Equals(arg, "--apply-settings", StringComparison.OrdinalIgnoreCase));
        if (settingsOption >= 0)
        {
            return ApplySettingsElevated(args, settingsOption);
        }

        var shouldShowStatus = TrayLaunchPolicy.ShouldShowStatus(args);
        // The event is opened before the mutex check so a duplicate launch can signal the running
        // instance. Being auto-reset, each Set releases one waiter.
        using var showStatusEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowStatusEventName);
        using var mutex = new Mutex(true, TrayMutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            ViewerLogger.Info("Pomoc jalraNix.pl tray is already running.");
            // A duplicate launch that wants status shown passes the request on, since this process
            // then exits with 0.
            if (shouldShowStatus)
            {
                showStatusEvent.Set();
            }
            return 0;
        }

        Application.ThreadException += (_, e) => ViewerLogger.Error(e.Exception, "Tray UI thread failed");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                ViewerLogger.Error(exception, "Tray unhandled exception");
            }
        };

        var settings = ViewerSettings.Load();
        using var httpClient = new HttpClient();
        var collector = new AuditCollector(settings);
        var apiClient = new GalroTorApiClient(httpClient, settings);
        using var context = new TrayApplicationContext(collector, apiClient, settings, shouldShowStatus, showStatusEvent);
        Application.Run(context);
        return 0;
    }

    private static int ApplySettingsElevated(string[] args, int optionIndex)
    {
        // Returns 2 when the path is missing or blank, e.g. when "--apply-settings" is the last
        // argument.
        if (optionIndex + 1 >= args.Length || string.IsNullOrWhiteSpace(args[optionIndex + 1]))
        {
            return 2;
        }

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Returns 3 unless the current token holds the Administrator role.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            return 3;
        }

        try
        {
            var path = Path.GetFullPath(args[optionIndex + 1]);
            var json = File.ReadAllText(path);
            // Property names match regardless of letter case. A JSON literal null deserializes to
            // null and returns 4.
            var settings = JsonSerializer.Deserialize<ViewerSettings>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (settings is null)
            {
                return 4;
            }

            ViewerSettings.Save(settings);
            return 0;
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Elevated settings save failed");
            return 5;
        }
    }
}
