/*
 * Runs the built tray executable under mono as a child process and checks its command-line modes:
 * --apply-settings writes the viewer settings file and answers each failure with its own exit
 * code, and --background logs a start line and passes the relay options to a command found on
 * PATH. Each test instance backs up the real settings file before it runs. Dispose puts that file
 * back and deletes the temp folder, so tests in the SharedData collection leave the settings as
 * they found them.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using FenleRo.Shared;
using FenleRo.Tray;
using Xunit;

namespace FenleRo.Tests;

/// <summary>
/// The tray run as a process, as users run it (mono, with the stand-ins on PATH; a display comes from xvfb-run).
/// </summary>
[Collection("SharedData")]
public class TrayProcessTests : IDisposable
{
    /// <summary>
    /// Found once, by walking up from the test binary; the tray build and the command folder are
    /// resolved relative to it.
    /// </summary>
    private static readonly string Root = FindRoot();
    /// <summary>
    /// This is read when the instance is built, before any test writes. Null means there was no
    /// file, so Dispose deletes whatever the test created.
    /// </summary>
    private readonly byte[]? settingsBackup = File.Exists(ViewerSettings.ConfigPath) ? File.ReadAllBytes(ViewerSettings.ConfigPath) : null;
    private readonly string temp = Path.Combine(Path.GetTempPath(), "fenlero-tray-" + Guid.NewGuid().ToString("N"));

    public TrayProcessTests() => Directory.CreateDirectory(temp);

    public void Dispose()
    {
        // File.Delete does not throw when the file is absent.
        if (settingsBackup is null) File.Delete(ViewerSettings.ConfigPath);
        else File.WriteAllBytes(ViewerSettings.ConfigPath, settingsBackup);
        Directory.Delete(temp, true);
    }

    [Fact]
    public void ApplySettingsSavesTheFileAndAnswersWithTheDocumentedExitCodes()
    {
        var file = Path.Combine(temp, "request.json");
        File.WriteAllText(file, "{\"ServerBaseUrl\":\"https://desk.test\",\"ViewerToken\":\"abc\",\"Language\":\"en\"}");
        // Exit code 0 means success; the saved JSON uses camelCase names although the request used
        // PascalCase.
        Assert.Equal(0, RunTray("--apply-settings", file).WaitForExitCode());
        var saved = JsonDocument.Parse(File.ReadAllText(ViewerSettings.ConfigPath)).RootElement;
        Assert.Equal("https://desk.test", saved.GetProperty("serverBaseUrl").GetString());
        Assert.Equal("abc", saved.GetProperty("viewerToken").GetString());

        // The codes are 2 with no file argument, 4 for a JSON null body and 5 for an http URL.
        Assert.Equal(2, RunTray("--apply-settings").WaitForExitCode());
        File.WriteAllText(file, "null");
        Assert.Equal(4, RunTray("--apply-settings", file).WaitForExitCode());
        File.WriteAllText(file, "{\"ServerBaseUrl\":\"http://desk.test\"}");
        Assert.Equal(5, RunTray("--apply-settings", file).WaitForExitCode());
        // The failed calls must not have overwritten what the first call saved.
        Assert.Equal("https://desk.test", ViewerSettings.Load().ServerBaseUrl);
    }

    [Fact]
    public void BackgroundStartLogsAndConfiguresAndStartsRustDesk()
    {
        Directory.CreateDirectory(SharedAppData.SecureDirectoryPath);
        File.WriteAllText(ViewerSettings.ConfigPath,
            "{\"serverBaseUrl\":\"https://desk.test\",\"rustDeskServer\":\"rd.desk.test\",\"rustDeskKey\":\"key=\"}");
        // Only log text after this offset is searched, so entries from earlier runs cannot satisfy
        // the assertion.
        var logStart = File.Exists(ViewerLogger.LogFile) ? new FileInfo(ViewerLogger.LogFile).Length : 0;
        var state = Path.Combine(temp, "rustdesk.json");
        // RunTray only builds the Process, so the variable must be set before Start for the child
        // to see it.
        using var tray = RunTray("--background");
        tray.StartInfo.EnvironmentVariables["RUSTDESK_STUB_STATE"] = state;
        tray.Start();
        try
        {
            string Log() => File.Exists(ViewerLogger.LogFile) ? File.ReadAllText(ViewerLogger.LogFile).Substring((int)logStart) : "";
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Polls every 250 ms for up to 60 s until the state file records "started"; if it
            // never does, the reads below fail.
            while (DateTime.UtcNow < deadline && !(File.Exists(state) && File.ReadAllText(state).Contains("\"started\"")))
                Thread.Sleep(250);

            Assert.Contains("Pomoc jalraNix.pl tray started.", Log());
            var options = JsonDocument.Parse(File.ReadAllText(state)).RootElement.GetProperty("options");
            // The same host goes to both the rendezvous and the relay setting.
            Assert.Equal("rd.desk.test", options.GetProperty("custom-rendezvous-server").GetString());
            Assert.Equal("rd.desk.test", options.GetProperty("relay-server").GetString());
            Assert.Equal("key=", options.GetProperty("key").GetString());
            // Background mode must keep running after the command is started.
            Assert.False(tray.HasExited);
        }
        finally
        {
            // Killed here so the tray does not outlive the test.
            if (!tray.HasExited) tray.Kill();
        }
    }

    [Fact]
    public void AuditFailureMessageTellsARefusedTokenFromOtherFailures()
    {
        // Only a 403 maps to the token-specific message; a 500 API error and a plain transport
        // exception both get the generic one.
        Assert.Equal("Wpisano nieprawidłowy token. Urządzenie widać w katalogu Błędny token.",
            AgentConnectionFailure.FromException(new GalroTorApiException(HttpStatusCode.Forbidden, "Nieprawidłowy token przeglądarki.")).UserMessage);
        Assert.Equal("Nie udało się wysłać audytu. Sprawdź log.",
            AgentConnectionFailure.FromException(new GalroTorApiException(HttpStatusCode.InternalServerError, "x")).UserMessage);
        Assert.Equal("Nie udało się wysłać audytu. Sprawdź log.",
            AgentConnectionFailure.FromException(new HttpRequestException("no route")).UserMessage);
    }

    private static Process RunTray(params string[] args)
    {
        // Each argument is wrapped in double quotes so paths with spaces stay one argument; quotes
        // inside an argument are not escaped.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "build", "Tray", "FenleRo.Tray.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Root
            }
        };
        // The command folder goes before the existing PATH, joined with the Unix ':' separator, so
        // the tray finds those commands first.
        process.StartInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "ServiceControl") + ":" + Environment.GetEnvironmentVariable("PATH");
        return process;
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent folders until the solution file appears; at the filesystem root Parent is
        // null and the next check throws.
        while (!File.Exists(Path.Combine(directory.FullName, "FenleRo.slnx")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}

internal static class ProcessTestExtensions
{
    /// <summary>
    /// Starts the process itself, so callers must pass one that has not been started, and disposes
    /// it afterwards. The 60 s wait turns a hang into a failed assertion.
    /// </summary>
    public static int WaitForExitCode(this Process process)
    {
        using (process)
        {
            process.Start();
            Assert.True(process.WaitForExit(60_000), "The tray did not exit.");
            return process.ExitCode;
        }
    }
}
