/*
 * Finds a RustDesk executable on Windows, points it at a configured server through command-line
 * options, reads its ID and keeps it running. Probe and EnsureRunning both start from
 * FindExecutable and pass what it finds to TryConfigure. Probe then asks the executable for its ID
 * with --get-id and, failing that, reads an id from a rustdesk.state.json file of the shape
 * SaveProbe writes. Child processes run hidden under timeouts and are killed with their process
 * tree when the timeout expires. IdPattern alone decides whether a piece of text counts as an ID.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenleRo.Shared;

public static class RustDeskIntegration
{
    /// <summary>
    /// Returns one of four statuses. not_installed has every other field null. ready means an ID
    /// was found. id_pending means the executable exists but neither --get-id nor a saved file gave
    /// an ID. error carries the exception message. Configuration runs before the ID query, so the
    /// query sees the server options already applied.
    /// </summary>
    public static RustDeskStatus Probe(ViewerSettings? settings = null)
    {
        try
        {
            var executable = FindExecutable();
            if (string.IsNullOrWhiteSpace(executable))
            {
                return new RustDeskStatus(null, "not_installed", null, null, null);
            }

            TryConfigure(executable, settings);
            // The live query comes first, and ReadSavedId is used only when it returns null, for
            // example on timeout or when the output has no ID line.
            var id = GetId(executable) ?? ReadSavedId();
            // ProductVersion can be null and is stored as it is.
            var version = FileVersionInfo.GetVersionInfo(executable).ProductVersion;
            return new RustDeskStatus(
                string.IsNullOrWhiteSpace(id) ? null : id,
                string.IsNullOrWhiteSpace(id) ? "id_pending" : "ready",
                executable,
                version,
                null);
        }
        catch (Exception exception)
        {
            // The path is looked up again because the local from the try block is out of scope
            // here.
            return new RustDeskStatus(null, "error", FindExecutable(), null, exception.Message);
        }
    }

    /// <summary>
    /// Returns the first candidate that exists, so list order is priority: Program Files, the
    /// 32-bit Program Files, the galroTor Viewer bundle folder, the per-user Programs folder, a
    /// RustDesk folder beside the application folder, and only then registry paths. Each location
    /// is tried with both spellings of the file name. Returns null when none exists.
    /// </summary>
    public static string? FindExecutable()
    {
        var candidates = new List<string>();
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var baseDirectory = AppContext.BaseDirectory;

        candidates.Add(Path.Combine(programFiles, "RustDesk", "RustDesk.exe"));
        candidates.Add(Path.Combine(programFiles, "RustDesk", "rustdesk.exe"));
        candidates.Add(Path.Combine(programFilesX86, "RustDesk", "RustDesk.exe"));
        candidates.Add(Path.Combine(programFilesX86, "RustDesk", "rustdesk.exe"));
        candidates.Add(Path.Combine(programFiles, "galroTor Viewer", "RustDesk", "RustDesk.exe"));
        candidates.Add(Path.Combine(programFiles, "galroTor Viewer", "RustDesk", "rustdesk.exe"));
        candidates.Add(Path.Combine(localAppData, "Programs", "RustDesk", "RustDesk.exe"));
        candidates.Add(Path.Combine(localAppData, "Programs", "RustDesk", "rustdesk.exe"));
        // GetFullPath below resolves the "..", so an application in C:\App\bin\ yields
        // C:\App\RustDesk\RustDesk.exe.
        candidates.Add(Path.Combine(baseDirectory, "..", "RustDesk", "RustDesk.exe"));
        candidates.Add(Path.Combine(baseDirectory, "..", "RustDesk", "rustdesk.exe"));
        // AddRange runs the whole registry iterator here, so the registry is read on every call,
        // even when a fixed path already exists.
        candidates.AddRange(RegistryExecutableCandidates());

        // Environment variables in registry values, such as %ProgramFiles%, are expanded before
        // the path is normalised and tested.
        return candidates
            .Select(path => Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Runs the executable with --get-id for at most 12 seconds and scans the combined stdout and
    /// stderr line by line. The first trimmed line made only of 6 to 32 digits and spaces wins,
    /// with its spaces removed, so "123 456 789" becomes "123456789". Returns null on timeout, on
    /// blank output or when no line matches.
    /// </summary>
    public static string? GetId(string executablePath)
    {
        var output = RunAndCapture(executablePath, "--get-id", TimeSpan.FromSeconds(12));
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Trim();
            if (IdPattern.IsMatch(candidate))
            {
                return candidate.Replace(" ", "", StringComparison.Ordinal);
            }
        }

        return null;
    }

    /// <summary>
    /// Does nothing without a normalized server. Otherwise it sets the same value as both
    /// rendezvous and relay server, then sets the key if there is one. Each option runs as a
    /// separate process with a 10-second limit, and exit codes are not read.
    /// </summary>
    public static void TryConfigure(string executablePath, ViewerSettings? settings)
    {
        var server = settings?.NormalizedRustDeskServer;
        if (server is null)
        {
            return;
        }

        RunQuiet(executablePath, $"--option custom-rendezvous-server {Quote(server)}", TimeSpan.FromSeconds(10));
        RunQuiet(executablePath, $"--option relay-server {Quote(server)}", TimeSpan.FromSeconds(10));

        var key = settings?.NormalizedRustDeskKey;
        if (key is not null)
        {
            RunQuiet(executablePath, $"--option key {Quote(key)}", TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>
    /// Returns quietly when RustDesk is not found. After configuring, it asks the service control
    /// manager to start a RustDesk service. It then launches the executable through the shell only
    /// when no process named RustDesk or rustdesk is found. A launch exception is swallowed.
    /// </summary>
    public static void EnsureRunning(ViewerSettings? settings = null)
    {
        var executable = FindExecutable();
        if (string.IsNullOrWhiteSpace(executable))
        {
            return;
        }

        TryConfigure(executable, settings);
        StartServiceIfPresent();
        if (!IsProcessRunning())
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creates the directory if needed and overwrites rustdesk.state.json with an indented JSON
    /// object of the status fields plus the current UTC time. Its lowercase id property is the one
    /// ReadSavedId reads.
    /// </summary>
    public static void SaveProbe(string directory, RustDeskStatus status)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "rustdesk.state.json");
        var payload = new
        {
            id = status.Id,
            status = status.Status,
            executablePath = status.ExecutablePath,
            version = status.Version,
            error = status.Error,
            updatedAtUtc = DateTimeOffset.UtcNow
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Checks the shared galroTor Viewer data folder before the application folder. A missing file,
    /// a missing id property or JSON that cannot be read moves on to the next path, as does a
    /// non-string id, whose GetString throws. Only ids that match IdPattern are returned, with
    /// spaces stripped.
    /// </summary>
    private static string? ReadSavedId()
    {
        var paths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "galroTor Viewer", "rustdesk.state.json"),
            Path.Combine(AppContext.BaseDirectory, "rustdesk.state.json")
        };

        foreach (var path in paths)
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (!document.RootElement.TryGetProperty("id", out var idElement))
                {
                    continue;
                }

                var id = idElement.GetString();
                if (!string.IsNullOrWhiteSpace(id) && IdPattern.IsMatch(id))
                {
                    return id.Replace(" ", "", StringComparison.Ordinal);
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the Uninstall key in the 64-bit and 32-bit views of both LocalMachine and CurrentUser,
    /// so up to four passes. It yields paths for each entry whose DisplayName contains RustDesk,
    /// ignoring case. Keys that cannot be opened or listed are skipped.
    /// </summary>
    private static IEnumerable<string> RegistryExecutableCandidates()
    {
        var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
        foreach (var view in views)
        {
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using var root = TryOpenBaseKey(hive, view);
                using var uninstall = root?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // A hive or view without an Uninstall key is skipped rather than treated as an
                // error.
                if (root is null || uninstall is null)
                {
                    continue;
                }

                string[] names;
                try
                {
                    names = uninstall.GetSubKeyNames();
                }
                catch
                {
                    continue;
                }

                foreach (var name in names)
                {
                    using var key = TryOpenSubKey(uninstall, name);
                    var display = key?.GetValue("DisplayName")?.ToString();
                    if (display is null || !display.Contains("RustDesk", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Each of the two values yields one path when it names an .exe and two
                    // folder-based paths otherwise, so one entry can yield up to four candidates.
                    foreach (var valueName in new[] { "DisplayIcon", "InstallLocation" })
                    {
                        var value = key?.GetValue(valueName)?.ToString();
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        var cleaned = value.Trim().Trim('"');
                        // A DisplayIcon of "C:\R\rustdesk.exe",0 becomes C:\R\rustdesk.exe",0
                        // after the outer trim. Splitting at the comma and dropping the trailing
                        // quote then leaves C:\R\rustdesk.exe.
                        var iconPath = cleaned.Split(',')[0].TrimEnd('"');
                        if (iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return iconPath;
                        }
                        else
                        {
                            // Values that are not an .exe are treated as folders and combined with
                            // cleaned rather than iconPath, so a folder path that contains a comma
                            // stays whole.
                            yield return Path.Combine(cleaned, "RustDesk.exe");
                            yield return Path.Combine(cleaned, "rustdesk.exe");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs sc.exe with an 8-second limit and ignores its exit status, so a missing or already
    /// running service changes nothing here.
    /// </summary>
    private static void StartServiceIfPresent()
    {
        RunQuiet("sc.exe", "start RustDesk", TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// Either process name counts as running. An error while listing processes reads as not
    /// running, which makes EnsureRunning launch the executable.
    /// </summary>
    private static bool IsProcessRunning()
    {
        try
        {
            return Process.GetProcessesByName("RustDesk").Length > 0 ||
                   Process.GetProcessesByName("rustdesk").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static RegistryKey? TryOpenBaseKey(RegistryHive hive, RegistryView view)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, view);
        }
        catch
        {
            return null;
        }
    }

    private static RegistryKey? TryOpenSubKey(RegistryKey root, string name)
    {
        try
        {
            return root.OpenSubKey(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the process hidden with both streams redirected and waits up to the timeout. On
    /// expiry it kills the process tree and returns null. Otherwise it returns stdout and stderr
    /// joined by a newline, so a finished process gives at least whitespace, never null.
    /// </summary>
    private static string? RunAndCapture(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        process.Start();
        // TotalMilliseconds is cut to an int, so 12 seconds becomes 12000.
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            TryKill(process);
            return null;
        }

        return process.StandardOutput.ReadToEnd() + "\n" + process.StandardError.ReadToEnd();
    }

    /// <summary>
    /// Works like RunAndCapture without redirection or output. It returns at once if Process.Start
    /// gives null, and a timeout kills the process tree.
    /// </summary>
    private static void RunQuiet(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false
        });

        if (process is null)
        {
            return;
        }

        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            TryKill(process);
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Matches the whole string: 6 to 32 characters, each a digit or a space. "123 456" passes,
    /// while "12345" and "12a456" fail. Spaces are removed only after the match.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9 ]{6,32}$", RegexOptions.Compiled);
}
