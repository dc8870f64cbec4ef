/*
 * Runs as a separate helper process that replaces an installed launcher with a signed update
 * package. Main reads its required command-line arguments, waits for the old launcher process to
 * exit, and verifies the signed update document and package against a public key embedded in this
 * assembly. It then hands the package to AtomicApplicationUpdater with two callbacks: one starts
 * the new launcher and waits for its health file, the other starts a given previous executable.
 * After the update is applied it stores the new build number in the launcher state file. Failures
 * go to a temp error log with exit code 1, and the finally block schedules removal of the helper's
 * own temporary folder on Windows.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Security;
using Launcher.Core.Updating;

namespace Updater.Helper;

internal static class Program
{
    private const long UpdaterBuild = 1;

    /// <summary>
    /// Reads the "LauncherBuildNumber" assembly metadata; if the entry is missing or its value is
    /// not a number, it falls back to UpdaterBuild, which is 1.
    /// </summary>
    private static long InstalledLauncherBuild =>
        long.TryParse(Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "LauncherBuildNumber")?.Value, out var build)
            ? build
            : UpdaterBuild;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            // Parsed as a long but cast with checked at the wait below, so an id above
            // int.MaxValue throws OverflowException and ends in the exit code 1 path.
            var waitPid = long.Parse(Required(args, "--wait-pid"), CultureInfo.InvariantCulture);
            var documentPath = Path.GetFullPath(Required(args, "--document"));
            var documentSignaturePath = Path.GetFullPath(Required(args, "--document-signature"));
            var packagePath = Path.GetFullPath(Required(args, "--package"));
            var packageSignaturePath = Path.GetFullPath(Required(args, "--package-signature"));
            var installDirectory = Path.GetFullPath(Required(args, "--install-directory")).TrimEnd(Path.DirectorySeparatorChar);
            var launcherExecutable = Required(args, "--launcher-executable");
            var highestBuild = long.Parse(Required(args, "--highest-build"), CultureInfo.InvariantCulture);
            // Guards against waiting on this process itself, which would block until the timeout.
            if (waitPid == Environment.ProcessId) throw new ArgumentException("Updater darf nicht auf sich selbst warten.");

            // A launcher still running after 60 seconds cancels the wait; that exception is not
            // caught in WaitForExitAsync, so the update is abandoned.
            await WaitForExitAsync(checked((int)waitPid), TimeSpan.FromSeconds(60));
            var documentBytes = await File.ReadAllBytesAsync(documentPath);
            var documentSignature = await File.ReadAllBytesAsync(documentSignaturePath);
            var packageSignature = await File.ReadAllBytesAsync(packageSignaturePath);
            var publicKey = ReadEmbeddedPublicKey();
            // The build floor is the larger of the caller's value and the embedded one, for
            // example --highest-build 5 with an embedded 7 gives 7.
            var update = await LauncherUpdateVerifier.VerifyAsync(
                documentBytes, documentSignature,
                packagePath, packageSignature,
                publicKey, Math.Max(highestBuild, InstalledLauncherBuild), UpdaterBuild);
            await AtomicApplicationUpdater.ApplyAsync(packagePath, installDirectory, launcherExecutable,
                async (executable, healthFile, cancellationToken) =>
                {
                    // Health check callback: the new launcher receives the health file path as an
                    // argument and counts as healthy only if that file appears within 30 seconds.
                    var start = new ProcessStartInfo(executable)
                    {
                        WorkingDirectory = installDirectory,
                        UseShellExecute = false
                    };
                    start.ArgumentList.Add("--update-health-file");
                    start.ArgumentList.Add(healthFile);
                    var launcher = Process.Start(start) ?? throw new InvalidOperationException("Aktualisierter Launcher konnte nicht gestartet werden.");
                    if (await WaitForHealthAsync(launcher, healthFile, TimeSpan.FromSeconds(30), cancellationToken))
                        return true;
                    // Killing the entire process tree ends any children of the failed launcher as
                    // well, and the wait ensures it has exited before false is returned.
                    if (!launcher.HasExited)
                    {
                        launcher.Kill(entireProcessTree: true);
                        await launcher.WaitForExitAsync(cancellationToken);
                    }
                    return false;
                },
                previousExecutable => Process.Start(new ProcessStartInfo(previousExecutable)
                {
                    WorkingDirectory = installDirectory,
                    UseShellExecute = true
                }));
            // Runs in its own try so a state-file failure is only logged and Main still returns 0
            // once the new launcher is running.
            try { await RecordHighestBuildAsync(update.BuildNumber); }
            catch (Exception exception) { await WriteErrorAsync("Launcher-Buildstatus konnte nach erfolgreichem Start nicht gespeichert werden", exception); }
            return 0;
        }
        catch (Exception exception)
        {
            await WriteErrorAsync("Updater fehlgeschlagen", exception);
            return 1;
        }
        finally
        {
            // Runs on both success and failure paths.
            ScheduleTemporarySelfCleanup();
        }
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, which is taken
    /// to mean the launcher has already exited.
    /// </summary>
    private static async Task WaitForExitAsync(int processId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            using var cts = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cts.Token);
        }
        catch (ArgumentException)
        {
            // Der Launcher ist bereits beendet.
        }
    }

    /// <summary>
    /// Polls every 250 ms and checks the health file before the exit state, so a launcher that
    /// writes the file and then exits still counts as healthy. Cancelling the token makes
    /// Task.Delay throw rather than return false.
    /// </summary>
    private static async Task<bool> WaitForHealthAsync(Process process, string healthFile, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (File.Exists(healthFile)) return true;
            if (process.HasExited) return false;
            await Task.Delay(250, cancellationToken);
        }
        return false;
    }

    private static async Task RecordHighestBuildAsync(long build)
    {
        var paths = LauncherPaths.CreateDefault();
        paths.EnsureCreated();
        var state = File.Exists(paths.StateFile) ? JsonFiles.Read<LauncherState>(paths.StateFile) : new LauncherState();
        // Only raises the stored value; an equal or lower build leaves the file untouched.
        if (build <= state.HighestLauncherBuild) return;
        await JsonFiles.WriteAtomicAsync(paths.StateFile, state with { HighestLauncherBuild = build });
    }

    private static Task WriteErrorAsync(string context, Exception exception)
    {
        // Every error is appended to the same file in the temp directory, each entry one line
        // starting with a timestamp.
        var path = Path.Combine(Path.GetTempPath(), "LanvaRio-error.log");
        return File.AppendAllTextAsync(path, $"{DateTimeOffset.Now:u} {context}: {exception}\n");
    }

    private static void ScheduleTemporarySelfCleanup()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Removal is limited to a folder directly under the temp root named "LanvaRio-" plus a
        // 32-digit GUID. A helper run from anywhere else never deletes its own folder.
        var directory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var name = Path.GetFileName(directory);
        // Deletes only a directory directly under the temp root whose name is "LanvaRio-" followed
        // by a 32-digit GUID, for example "LanvaRio-0123456789abcdef0123456789abcdef", so a helper
        // run from any other place never removes its own folder.
        if (!directory.StartsWith(temporaryRoot, StringComparison.OrdinalIgnoreCase)
            || !name.StartsWith("LanvaRio-", StringComparison.Ordinal)
            || !Guid.TryParseExact(name["LanvaRio-".Length..], "N", out _)) return;

        // Single quotes are doubled because the path is embedded in a PowerShell single-quoted
        // literal; Wait-Process makes the delete wait until this helper has exited.
        var escaped = directory.Replace("'", "''", StringComparison.Ordinal);
        var script = $"Wait-Process -Id {Environment.ProcessId}; Remove-Item -LiteralPath '{escaped}' -Recurse -Force";
        _ = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList =
            {
                "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script
            }
        });
    }

    private static string ReadEmbeddedPublicKey()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws if no resource, or more than one, ends with the key file name.
        var resourceName = assembly.GetManifestResourceNames().Single(name => name.EndsWith("launcher-public-key.pem", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Eingebauter Update-Schlüssel fehlt.");
        using var reader = new StreamReader(stream);
        var value = reader.ReadToEnd();
        // Rejects a key file that still contains the placeholder text.
        if (value.Contains("REPLACE_WITH", StringComparison.Ordinal))
            throw new InvalidOperationException("Update-Vertrauensschlüssel wurde für den Release noch nicht gesetzt.");
        return value;
    }

    private static string Required(string[] args, string name)
    {
        // Flag names match without regard to case; the first match wins and its value is the next
        // element, so a flag given last with no value throws.
        var index = Array.FindIndex(args, value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length) throw new ArgumentException($"Argument fehlt: {name}");
        return args[index + 1];
    }
}
