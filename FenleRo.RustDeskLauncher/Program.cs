/*
 * Turns a galrotor-rustdesk link passed as the first argument into a LaunchRequest, finds the
 * RustDesk executable and opens a remote session. Optional settings from the link are written
 * first, through separate hidden RustDesk runs. Only then does the visible connect run start. A
 * missing link, a missing id or a missing executable shows a warning and exits, and any exception,
 * including a malformed URI, ends in an error message box instead of a crash.
 */
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using FenleRo.Shared;

namespace FenleRo.RustDeskLauncher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var request = LaunchRequest.FromArgs(args);
            if (request is null)
            {
                MessageBox.Show("Brakuje danych polaczenia RustDesk.", "galroTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var executable = RustDeskIntegration.FindExecutable();
            if (string.IsNullOrWhiteSpace(executable))
            {
                MessageBox.Show("Nie znaleziono RustDesk na tym komputerze konsultanta. Zainstaluj fenleRo albo RustDesk i sprobuj ponownie.", "galroTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ConfigureRustDesk(executable, request);
            StartRustDesk(executable, request);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udalo sie uruchomic RustDesk.\n\n" + ex.Message, "galroTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Each non-blank field costs its own hidden RustDesk run, and blank fields leave the settings
    /// RustDesk already has untouched.
    /// </summary>
    private static void ConfigureRustDesk(string executable, LaunchRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.ConsultantName))
            RunQuiet(executable, "--option display-name " + Quote(request.ConsultantName));

        if (!string.IsNullOrWhiteSpace(request.Server))
            RunQuiet(executable, "--option custom-rendezvous-server " + Quote(request.Server));

        if (!string.IsNullOrWhiteSpace(request.Relay))
            RunQuiet(executable, "--option relay-server " + Quote(request.Relay));

        if (!string.IsNullOrWhiteSpace(request.Key))
            RunQuiet(executable, "--option key " + Quote(request.Key));
    }

    private static void StartRustDesk(string executable, LaunchRequest request)
    {
        // The key is handed over twice: once as a stored option in ConfigureRustDesk and again
        // here with -k for this connection.
        var arguments = "--connect " + Quote(request.RemoteId);
        if (!string.IsNullOrWhiteSpace(request.Key))
            arguments += " -k " + Quote(request.Key);

        Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Errors are swallowed, and WaitForExit(5000) only stops waiting after five seconds without
    /// ending a process that is still running.
    /// </summary>
    private static void RunQuiet(string executable, string arguments)
    {
        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            using var process = Process.Start(processStartInfo);
            process?.WaitForExit(5000);
        }
        catch
        {
            // Connection itself is more important than optional option syncing.
        }
    }

    /// <summary>
    /// Follows Windows command-line escaping: backslashes are doubled only before a quote or the
    /// closing quote, and each embedded quote gets one more. Traced: a\"b gives "a\\\"b", C:\dir\
    /// gives "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(ch);
        }

        builder.Append('\\', backslashes * 2);
        return builder.Append('"').ToString();
    }
}

sealed record LaunchRequest(string RemoteId, string Server, string Relay, string Key, string ConsultantName)
{
    public static LaunchRequest? FromArgs(string[] args)
    {
        // Returns null for no argument, another scheme or no id, while an unparseable string makes
        // new Uri throw, which Main's catch reports.
        if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            return null;

        var uri = new Uri(args[0]);
        if (!string.Equals(uri.Scheme, "galrotor-rustdesk", StringComparison.OrdinalIgnoreCase))
            return null;

        var query = ParseQuery(uri.Query);
        // Several spellings are accepted, and the first non-blank value wins after trimming. The
        // dictionary ignores case, so ID also matches.
        var remoteId = First(query.GetValueOrDefault("id"), query.GetValueOrDefault("remote_id"), query.GetValueOrDefault("remoteId"));
        if (string.IsNullOrWhiteSpace(remoteId))
            return null;

        // The ! operators only silence nullability warnings: absent fields stay null, and every
        // later use tests them with IsNullOrWhiteSpace.
        return new LaunchRequest(
            remoteId.Trim(),
            First(query.GetValueOrDefault("server"), query.GetValueOrDefault("host"))!,
            First(query.GetValueOrDefault("relay"), query.GetValueOrDefault("relay_server"), query.GetValueOrDefault("relayServer"))!,
            First(query.GetValueOrDefault("key"))!,
            First(query.GetValueOrDefault("consultant_name"), query.GetValueOrDefault("consultantName"))!
        );
    }

    private static string? First(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var trimmed = query.TrimStart('?');
        if (string.IsNullOrWhiteSpace(trimmed))
            return result;

        // When a key repeats, the last value wins, and a pair without '=' maps to an empty string.
        // Splitting at the first '=' keeps any later '=' in the value.
        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Decode(parts[0]);
            if (!string.IsNullOrWhiteSpace(key))
                result[key] = parts.Length == 2 ? Decode(parts[1]) : "";
        }

        return result;
    }

    /// <summary>
    /// '+' becomes a space before percent-decoding, as in form encoding, so a literal plus must
    /// arrive as %2B.
    /// </summary>
    private static string Decode(string value)
        => Uri.UnescapeDataString(value.Replace("+", " ", StringComparison.Ordinal));
}
