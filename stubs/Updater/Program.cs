// Stand-in for the guarded fenleRo updater: takes the update lock, confirms it through the named
// event, runs the installer with its '|'-separated arguments and writes the outcome to the status store.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenleRo.Shared;

namespace FenleRo.Updater;

static class Program
{
    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
            options[args[i]] = args[i + 1];

        // The service starts a lone copy of this program, so its libraries are loaded from the install tree.
        var libraries = Path.Combine(options.GetValueOrDefault("--install-root") ?? "", "Updater");
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Path.Combine(libraries, new AssemblyName(e.Name).Name + ".dll") is var path
            && File.Exists(path) ? Assembly.LoadFrom(path) : null;
        return Run(options);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run(Dictionary<string, string> options)
    {
        var current = options.GetValueOrDefault("--current-version");
        var target = options.GetValueOrDefault("--target-version");
        int? commandId = int.TryParse(options.GetValueOrDefault("--command-id"), out var id) ? id : null;
        try
        {
            using var updateLock = ViewerUpdateExecutionLock.TryAcquire(TimeSpan.FromSeconds(30))
                ?? throw new InvalidOperationException("Could not take the update lock.");
            SignalLockReady(options.GetValueOrDefault("--lock-ready-event"));

            var installerArgs = (options.GetValueOrDefault("--installer-args") ?? "")
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"");
            ViewerLogger.Info($"Updater running {options["--installer"]} for {options.GetValueOrDefault("--install-root")}.");
            using var installer = Process.Start(new ProcessStartInfo(options["--installer"], string.Join(" ", installerArgs))
            {
                UseShellExecute = false
            })!;
            installer.WaitForExit();
            if (installer.ExitCode != 0)
                throw new InvalidOperationException($"Installer exited with code {installer.ExitCode}.");

            ViewerUpdateStatusStore.Write("completed", current, target, commandId: commandId, source: "updater");
            Console.WriteLine("completed " + target);
            return 0;
        }
        catch (Exception ex)
        {
            ViewerUpdateStatusStore.Write("failed", current, target, errorMessage: ex.Message, commandId: commandId, source: "updater");
            ViewerLogger.Error(ex, "Updater failed");
            Console.WriteLine("failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Under Mono a named event is not seen by another process, so a missing event is only logged.
    /// </summary>
    private static void SignalLockReady(string? name)
    {
        try
        {
            if (name is not null && EventWaitHandle.TryOpenExisting(name, out var ready))
            {
                using (ready)
                    ready.Set();
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException or ArgumentException)
        {
        }

        ViewerLogger.Info("Updater could not signal the lock-ready event " + name + ".");
    }
}
