/*
 * Launches the game client through its bundled Java runtime, but only after the installed pack
 * manifest, the game JAR hash and a hash-checked Java agent pass validation and the Steam client
 * is running and signed in. StartPackAsync runs these steps in a fixed order: refuse if a game
 * already runs, validate, seed preferences, wait for Steam, build the command line, then start and
 * track the process. Tracking writes a session marker file holding process id, start time and log
 * path, copies stdout and stderr into a timestamped log with the join password masked, and deletes
 * the marker when that process exits. IsManagedGameRunning and FindLatestGameLog read the same
 * marker; the server probes try the UDP query port before a plain TCP connect.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Steam;

/// <summary>
/// Real Windows implementation used by the public StartPackAsync; the interface lets another
/// runtime replace Steam detection, starting and delaying.
/// </summary>
internal sealed class WindowsSteamClientRuntime : ISteamClientRuntime
{
    // Count, unlike Any, visits every process, so each one is disposed and no handle waits for
    // finalization while sign-in is polled.
    public bool IsRunning => Process.GetProcessesByName("steam").Count(process => { using (process) return !process.HasExited; }) > 0;

    /// <summary>
    /// Registry.GetValue returns null for a missing key and the default 0 for a missing value, and
    /// both convert to 0, so no signed-in user reads as not ready.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (!IsRunning) return false;
            object? activeUser = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess",
                "ActiveUser",
                0);

            // A value that can't be converted counts as not ready, so the polling loop keeps
            // waiting instead of throwing.
            try { return Convert.ToInt64(activeUser, CultureInfo.InvariantCulture) > 0; }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException) { return false; }
        }
    }

    public void Start(ProcessStartInfo startInfo)
    {
        // Process.Start returns null when no new process is created, which is treated here as a
        // failed start.
        if (Process.Start(startInfo) is null) throw new InvalidOperationException("Steam konnte nicht gestartet werden.");
    }

    /// <summary>
    /// Routing the delay through the runtime lets a substitute runtime control the 250 ms polling
    /// in EnsureSteamReadyAsync.
    /// </summary>
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

/// <summary>
/// Starts the official Project Zomboid client.
/// </summary>
public static class ProjectZomboidLauncher
{
    /// <summary>
    /// The manifest's ProjectZomboidVersion must equal this string exactly (ordinal comparison),
    /// otherwise validation stops the launch.
    /// </summary>
    public const string SupportedProjectZomboidVersion = "42.20.2";
    /// <summary>
    /// This path must appear exactly once in the manifest (matched ignoring case); its
    /// five-character "mods/" prefix is cut off when the agent is looked up in the compatibility
    /// mods root.
    /// </summary>
    public const string AgentRelativePath = "mods/LOCALFIX_Velrora_InventoryTetrisPerfFix/server-agent/VelroraTetrisServerAgent.jar";
    /// <summary>
    /// The timeout message in EnsureSteamReadyAsync states 60 seconds as text, so it has to change
    /// together with this value.
    /// </summary>
    private static readonly TimeSpan SteamReadyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Passes null for the process starter, so Process.Start is used, and null for the normal
    /// profile root given to the preferences seeder.
    /// </summary>
    public static Task<GameProcessSession> StartPackAsync(ProjectZomboidInstallation installation,
        LauncherPaths paths, PackManifest installedManifest, GamePerformanceSettings performance,
        ConnectionDocument? connection, CancellationToken cancellationToken = default)
        => StartPackAsync(installation, paths, installedManifest, performance, connection,
            new WindowsSteamClientRuntime(), null, null, cancellationToken);

    internal static async Task<GameProcessSession> StartPackAsync(
        ProjectZomboidInstallation installation, LauncherPaths paths,
        PackManifest installedManifest, GamePerformanceSettings performance,
        ConnectionDocument? connection, ISteamClientRuntime steamRuntime,
        Func<ProcessStartInfo, Process?>? processStarter, string? normalProfileRoot, CancellationToken cancellationToken)
    {
        // A marker-tracked session or any running ProjectZomboid64/32 process blocks the launch
        // before any file is checked or written.
        if (IsAnyProjectZomboidRunning(paths))
            throw new InvalidOperationException("Project Zomboid läuft bereits.");

        // Validation throws on any mismatch, so nothing is seeded, Steam is not started and no
        // process is launched.
        var validated = await ValidatePackLaunchAsync(
            installation, paths, installedManifest, performance, cancellationToken: cancellationToken);

        // Preference files are only seeded after the manifest hash gate above has passed.
        ProfilePreferencesSeeder.SeedOnce(paths, normalProfileRoot);
        // Steam is started or awaited only after validation and seeding, so a failed check never
        // launches Steam.
        await EnsureSteamReadyAsync(installation, steamRuntime, SteamReadyTimeout, cancellationToken);

        var startInfo = CreatePackStartInfo(installation, paths, validated, connection);
        // The join password is passed on so the output pumps can mask it in the log.
        return await StartTrackedProcessAsync(
            startInfo, paths, installedManifest.PackVersion, connection?.JoinPassword,
            processStarter, cancellationToken);
    }

    /// <summary>
    /// Checks run in this order: manifest schema, game version, install folder, java.exe, JAR
    /// location, JAR hash, then the agent. A null compatibilityModsRoot means the user's
    /// Zomboid\mods folder. The result carries the java path, the verified agent path and
    /// normalized performance settings.
    /// </summary>
    public static async Task<ValidatedPzLaunch> ValidatePackLaunchAsync(
        ProjectZomboidInstallation installation, LauncherPaths paths,
        PackManifest installedManifest, GamePerformanceSettings performance,
        string? compatibilityModsRoot = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(installedManifest);
        JsonFiles.ValidateKnownSchema(installedManifest);
        if (!string.Equals(installedManifest.ProjectZomboidVersion, SupportedProjectZomboidVersion, StringComparison.Ordinal))
            throw new InvalidOperationException($"Packstart blockiert: PZ {installedManifest.ProjectZomboidVersion} wird von diesem Launcher nicht unterstützt (erwartet: {SupportedProjectZomboidVersion}).");

        if (!Directory.Exists(installation.InstallDirectory))
            throw new DirectoryNotFoundException("Packstart blockiert: Das Project-Zomboid-Installationsverzeichnis fehlt.");
        if (!File.Exists(installation.JavaExecutablePath))
            throw new FileNotFoundException("Packstart blockiert: jre64\\bin\\java.exe fehlt. Bitte Project Zomboid über Steam prüfen.", installation.JavaExecutablePath);
        if (!File.Exists(installation.JarPath))
            throw new FileNotFoundException("Packstart blockiert: projectzomboid.jar fehlt. Bitte Project Zomboid über Steam prüfen.", installation.JarPath);
        // Example: InstallDirectory C:\Games\PZ and JarPath C:\Games\PZ\.\projectzomboid.jar both
        // normalize to C:\Games\PZ\projectzomboid.jar and pass. A JAR anywhere else fails even
        // when it exists.
        string expectedJarPath = Path.GetFullPath(Path.Combine(installation.InstallDirectory, "projectzomboid.jar"));
        if (!string.Equals(Path.GetFullPath(installation.JarPath), expectedJarPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Packstart blockiert: Der PZ-JAR-Pfad entspricht nicht der Steam-Installation von App 108600.");
        if (!await SteamLocator.HasExpectedJarAsync(installation, installedManifest.ProjectZomboidJarSha256, cancellationToken))
            throw new InvalidOperationException("Packstart blockiert: Der lokale projectzomboid.jar entspricht nicht dem unterstützten Pack-Build.");

        // Launcher folders are created before the agent is resolved under the profile.
        paths.EnsureCreated();
        // Zero matches throws the InvalidDataException below; two matching entries make
        // SingleOrDefault throw InvalidOperationException.
        FileEntry agentEntry = installedManifest.Files.SingleOrDefault(file =>
            string.Equals(file.RelativePath, AgentRelativePath, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Packstart blockiert: Der benötigte Inventory-Tetris-Agent gehört nicht zum installierten Packmanifest.");
        string isolatedAgent = SafePaths.ResolveUnderRoot(paths.Profile, agentEntry.RelativePath);
        FileSystemSafety.RejectReparsePointsOnPath(paths.Profile, isolatedAgent);
        // Used only when the agent is absent from the isolated profile.
        string compatibilityRoot = compatibilityModsRoot
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "mods");
        string agentPath = await ResolveManifestAgentAsync(
            isolatedAgent, compatibilityRoot, agentEntry, cancellationToken);

        // Normalization takes total physical memory and logical processor count; its result drives
        // -Xmx and -XX:ActiveProcessorCount.
        GamePerformanceSettings normalizedPerformance = GamePerformanceSettingsPolicy.Normalize(
            performance, SystemResources.GetTotalPhysicalMemoryBytes(), Environment.ProcessorCount);
        return new ValidatedPzLaunch(installation.JavaExecutablePath, agentPath, normalizedPerformance);
    }

    /// <summary>
    /// JVM options come first, then library path, classpath and main class, then game arguments and
    /// an optional connect target. Output is redirected so StartTrackedProcessAsync can copy it to
    /// the log.
    /// </summary>
    public static ProcessStartInfo CreatePackStartInfo(ProjectZomboidInstallation installation,
        LauncherPaths paths, ValidatedPzLaunch validated, ConnectionDocument? connection)
    {
        ArgumentNullException.ThrowIfNull(validated);
        // Validated here too because this public method can be called without StartPackAsync.
        if (connection is not null) JsonFiles.ValidateKnownSchema(connection);
        var start = new ProcessStartInfo(validated.JavaExecutablePath)
        {
            WorkingDirectory = installation.InstallDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The agent receives "client" as its option string. The checked multiplication turns
        // MemoryGiB 8 into -Xmx8192m and throws OverflowException instead of wrapping to a
        // negative size.
        Add(start,
            "-Djava.awt.headless=true", "--enable-native-access=ALL-UNNAMED",
            "--add-exports=java.base/jdk.internal.misc=ALL-UNNAMED",
            "-javaagent:" + validated.AgentPath + "=client",
            "-Dzomboid.steam=1", "-Dzomboid.znetlog=1",
            "-XX:-CreateCoredumpOnCrash", "-XX:-OmitStackTraceInFastThrow", "-XX:+UseZGC",
            $"-Xmx{checked(validated.Performance.MemoryGiB * 1024)}m");
        // Example: manual mode with CpuCount 4 adds -XX:ActiveProcessorCount=4; manual mode with a
        // null CpuCount adds nothing.
        if (string.Equals(validated.Performance.CpuMode, GamePerformanceSettingsPolicy.ManualCpuMode, StringComparison.Ordinal)
            && validated.Performance.CpuCount is int cpuCount)
        {
            // Only a non-default value is emitted; automatic mode remains JVM default.
            start.ArgumentList.Add($"-XX:ActiveProcessorCount={cpuCount}");
        }
        // The relative library and class paths resolve against WorkingDirectory, the install
        // folder; -cachedir points the game at the isolated profile instead of the normal one.
        Add(start,
            "-Djava.library.path=./win64/;./", "-cp", "./;projectzomboid.jar",
            "zombie.gameStates.MainScreenState", "-cachedir=" + paths.Profile, "-modfolders", "mods");
        // ArgumentList passes host:port and the password as separate arguments; the password stays
        // visible in the process arguments, which is why the log pumps mask it.
        if (connection is not null)
            Add(start, "+connect", $"{connection.PublicHost}:{connection.GamePort}", "+password", connection.JoinPassword);

        // The JVM reads these environment variables as extra options; removing them leaves only
        // the arguments built above.
        start.Environment.Remove("JAVA_TOOL_OPTIONS");
        start.Environment.Remove("_JAVA_OPTIONS");
        start.Environment.Remove("JDK_JAVA_OPTIONS");
        start.Environment["SteamAppId"] = SteamLocator.AppId;
        start.Environment["SteamGameId"] = SteamLocator.AppId;
        return start;
    }

    public static Process StartLocal() =>
        Process.Start(CreateLocalStartInfo()) ?? throw new InvalidOperationException("Steam konnte nicht gestartet werden.");

    /// <summary>
    /// UseShellExecute must be true for a URI to be handed to its registered protocol handler.
    /// </summary>
    public static ProcessStartInfo CreateLocalStartInfo() =>
        new($"steam://rungameid/{SteamLocator.AppId}") { UseShellExecute = true };

    /// <summary>
    /// The marker counts only if its PID still names a running process started within 2 seconds of
    /// the recorded time, which rejects a reused PID. Any other outcome deletes the marker as
    /// stale, so this query can change the disk.
    /// </summary>
    public static bool IsManagedGameRunning(LauncherPaths paths)
    {
        GameSessionMarker? marker = TryReadMarker(paths.GameSessionFile);
        if (marker is null) return false;

        try
        {
            using Process process = Process.GetProcessById(marker.ProcessId);
            var observedStart = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            // Example: recorded 12:00:00.0 and observed 12:00:01.5 differ by 1.5 s and count as
            // running; a reused PID started at 12:05 does not.
            if (!process.HasExited && Math.Abs((observedStart - marker.StartedAtUtc).TotalSeconds) < 2)
                return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }

        // Reached for a missing or exited process, a mismatched start time, or a process that
        // can't be inspected.
        TryDelete(paths.GameSessionFile);
        return false;
    }

    /// <summary>
    /// The name checks also catch game instances started outside this launcher.
    /// </summary>
    public static bool IsAnyProjectZomboidRunning(LauncherPaths paths) =>
        IsManagedGameRunning(paths)
        || Process.GetProcessesByName("ProjectZomboid64").Any(process => !process.HasExited)
        || Process.GetProcessesByName("ProjectZomboid32").Any(process => !process.HasExited);

    /// <summary>
    /// Prefers the marker's log when that file still exists, otherwise returns the most recently
    /// written pz-client-*.log; null when the log folder or any such file is missing.
    /// </summary>
    public static string? FindLatestGameLog(LauncherPaths paths)
    {
        GameSessionMarker? marker = TryReadMarker(paths.GameSessionFile);
        if (marker is not null && File.Exists(marker.LogPath)) return marker.LogPath;
        if (!Directory.Exists(paths.Logs)) return null;
        return Directory.EnumerateFiles(paths.Logs, "pz-client-*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns at once when already ready. steam.exe is started only when no steam process runs; a
    /// running but signed-out Steam is just awaited. Polling then checks every 250 ms until ready,
    /// timeout (TimeoutException) or cancellation (OperationCanceledException).
    /// </summary>
    internal static async Task EnsureSteamReadyAsync(
        ProjectZomboidInstallation installation, ISteamClientRuntime runtime,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (runtime.IsReady) return;
        if (!runtime.IsRunning)
        {
            if (!File.Exists(installation.SteamExecutablePath))
                throw new FileNotFoundException(
                    "Steam läuft nicht und steam.exe wurde am registrierten Steam-Pfad nicht gefunden.",
                    installation.SteamExecutablePath);
            runtime.Start(CreateSteamStartInfo(installation));
        }

        var stopwatch = Stopwatch.StartNew();
        // Elapsed wall time bounds the loop, so slow IsReady calls shorten the number of polls; 60
        // s at 250 ms allows at most about 240.
        while (stopwatch.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await runtime.DelayAsync(TimeSpan.FromMilliseconds(250), cancellationToken);
            if (runtime.IsReady) return;
        }
        throw new TimeoutException("Steam wurde gestartet, war aber nach 60 Sekunden noch nicht angemeldet und bereit.");
    }

    internal static ProcessStartInfo CreateSteamStartInfo(ProjectZomboidInstallation installation)
    {
        return new ProcessStartInfo(installation.SteamExecutablePath)
        {
            WorkingDirectory = installation.SteamRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-silent" }
        };
    }

    /// <summary>
    /// Reachable means a TCP connect succeeded before the timeout. Refusal, timeout and caller
    /// cancellation all return false instead of throwing.
    /// </summary>
    public static async Task<bool> IsServerReachableAsync(
        string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            await client.ConnectAsync(host, port, timeoutCts.Token);
            return true;
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// A dedicated Project Zomboid server should answer Steam's query protocol.
    /// The plain TCP probe remains a defensive fallback for ordinary ports.
    /// </summary>
    public static async Task<bool> IsServerReachableAsync(
        string host, int gamePort, int queryPort, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Each probe gets the full timeout, so an unreachable host can take about twice the
        // timeout.
        if (await AnswersSteamQueryAsync(host, queryPort, timeout, cancellationToken)) return true;
        return await IsServerReachableAsync(host, gamePort, timeout, cancellationToken);
    }

    /// <summary>
    /// The agent normally lives in the isolated profile. Otherwise it is taken
    /// from the user's compatibility mods root; in both cases its size and hash
    /// must match the manifest entry.
    /// </summary>
    private static async Task<string> ResolveManifestAgentAsync(
        string isolatedAgent, string compatibilityModsRoot, FileEntry entry, CancellationToken cancellationToken)
    {
        if (File.Exists(isolatedAgent))
        {
            await RequireManifestFileAsync(isolatedAgent, entry, cancellationToken);
            return isolatedAgent;
        }

        // Example: the agent path above becomes
        // LOCALFIX_Velrora_InventoryTetrisPerfFix/server-agent/VelroraTetrisServerAgent.jar under
        // the compatibility root. The slice holds because the entry matched AgentRelativePath,
        // which starts with "mods/".
        string modsPrefix = "mods/";
        string agentRelative = entry.RelativePath[modsPrefix.Length..];
        string compatibilityAgent = SafePaths.ResolveUnderRoot(compatibilityModsRoot, agentRelative);
        // The error reports the isolated path, where the agent is expected first.
        if (!File.Exists(compatibilityAgent))
            throw new FileNotFoundException(
                "Packstart blockiert: Der manifestgebundene Inventory-Tetris-Agent fehlt.", isolatedAgent);
        await RequireManifestFileAsync(compatibilityAgent, entry, cancellationToken);
        return compatibilityAgent;
    }

    /// <summary>
    /// Size is compared before hashing, so a file of the wrong size fails without being read in
    /// full.
    /// </summary>
    private static async Task RequireManifestFileAsync(
        string path, FileEntry entry, CancellationToken cancellationToken)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Packstart blockiert: Der Inventory-Tetris-Agent darf kein Link oder Reparse Point sein.");

        var info = new FileInfo(path);
        if (info.Length != entry.Size)
            throw new InvalidDataException("Packstart blockiert: Der Inventory-Tetris-Agent besitzt nicht die manifestierte Größe.");

        string actual = await Hashing.Sha256FileAsync(path, cancellationToken);
        if (!Hashing.FixedTimeEqualsHex(entry.Sha256, actual))
            throw new InvalidDataException("Packstart blockiert: Der Inventory-Tetris-Agent besitzt nicht den manifestierten SHA-256-Hash.");
    }

    /// <summary>
    /// Records the session marker before consuming any output; the marker is
    /// released when this tracked process exits.
    /// </summary>
    private static async Task<GameProcessSession> StartTrackedProcessAsync(
        ProcessStartInfo startInfo, LauncherPaths paths, string packVersion,
        string? joinPassword, Func<ProcessStartInfo, Process?>? processStarter,
        CancellationToken cancellationToken)
    {
        paths.EnsureCreated();
        // Local time down to milliseconds names the log. CreateNew throws IOException instead of
        // overwriting an existing file, and FileShare.ReadWrite lets the log be opened while it is
        // written.
        string logPath = Path.Combine(
            paths.Logs,
            $"pz-client-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
        var fileStream = new FileStream(
            logPath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, FileOptions.Asynchronous);
        // Both pumps and the exit observer write to this writer concurrently, so access is
        // synchronized. AutoFlush puts each line on disk as it is written; the encoding writes no
        // BOM.
        TextWriter writer = TextWriter.Synchronized(new StreamWriter(
            fileStream, new UTF8Encoding(false)) { AutoFlush = true });

        Process? process = null;
        try
        {
            await writer.WriteLineAsync($"{DateTimeOffset.Now:O} [launcher] Starte manifestverifiziertes Pack {packVersion} über die gebündelte PZ-Java-Runtime.");
            await writer.WriteLineAsync($"{DateTimeOffset.Now:O} [launcher] Isolierte PZ-Logs: {Path.Combine(paths.Profile, "logs")}");
            await writer.WriteLineAsync($"{DateTimeOffset.Now:O} [launcher] Normales PZ-Profil (unverändert): {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "logs")}");
            cancellationToken.ThrowIfCancellationRequested();

            // An injected starter is tried first; when it returns null, Process.Start runs as
            // well.
            process = processStarter?.Invoke(startInfo) ?? Process.Start(startInfo);
            if (process is null) throw new InvalidOperationException("Project Zomboid konnte nicht gestartet werden.");
            // UTC with a zero offset, the same form IsManagedGameRunning compares against.
            var startedAt = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            // The marker is on disk before any output is read, so other calls already see the
            // session.
            await JsonFiles.WriteAtomicAsync(paths.GameSessionFile, new GameSessionMarker
            {
                ProcessId = process.Id,
                StartedAtUtc = startedAt,
                LogPath = logPath
            }, cancellationToken);

            Task stdout = PumpAsync(process.StandardOutput, writer, "stdout", joinPassword);
            Task stderr = PumpAsync(process.StandardError, writer, "stderr", joinPassword);
            Task<int> exit = ObserveProcessAsync(process, stdout, stderr, writer, paths.GameSessionFile, startedAt);
            // Returns without waiting; the exit task completes after the process ends and both
            // output streams are drained.
            return new GameProcessSession(process.Id, startedAt, logPath, exit);
        }
        catch
        {
            // Any failure after start kills the whole process tree, closes the process handle and
            // log, then rethrows.
            if (process is { HasExited: false })
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            process?.Dispose();
            writer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads until end of stream. An empty password skips masking because string.Replace throws
    /// ArgumentException for an empty search string.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, TextWriter writer,
        string channel, string? joinPassword)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (!string.IsNullOrEmpty(joinPassword))
                line = line.Replace(joinPassword, "<entfernt>", StringComparison.Ordinal);
            await writer.WriteLineAsync($"{DateTimeOffset.Now:O} [{channel}] {line}");
        }
    }

    /// <summary>
    /// Output is drained before the exit line, so that line is last in the log. The marker is
    /// deleted only while its id and start time still match this process, which keeps a newer
    /// session's marker in place; writer and process are disposed even if waiting throws.
    /// </summary>
    private static async Task<int> ObserveProcessAsync(
        Process process, Task stdout, Task stderr, TextWriter writer,
        string markerPath, DateTimeOffset startedAt)
    {
        try
        {
            await process.WaitForExitAsync();
            await Task.WhenAll(stdout, stderr);
            await writer.WriteLineAsync($"{DateTimeOffset.Now:O} [launcher] Project Zomboid beendet (Exitcode {process.ExitCode}).");
            return process.ExitCode;
        }
        finally
        {
            GameSessionMarker? marker = TryReadMarker(markerPath);
            if (marker?.ProcessId == process.Id && marker.StartedAtUtc == startedAt)
                TryDelete(markerPath);
            writer.Dispose();
            process.Dispose();
        }
    }

    /// <summary>
    /// DNS lookup, send and receive all share one timeout. The first IPv4 or IPv6 address is
    /// queried, and a reply counts only with at least 5 bytes starting with four 0xFF bytes. No
    /// reply waits until the timeout cancels, which returns false.
    /// </summary>
    private static async Task<bool> AnswersSteamQueryAsync(
        string host, int queryPort, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            IPAddress? address = (await Dns.GetHostAddressesAsync(host, timeoutCts.Token))
                .FirstOrDefault(candidate => candidate.AddressFamily is
                    AddressFamily.InterNetwork or AddressFamily.InterNetworkV6);
            if (address is null) return false;
            using var client = new UdpClient(address.AddressFamily);
            // Packet layout: four 0xFF header bytes, one type byte, then the ASCII text with its
            // trailing NUL.
            byte[] query = [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. Encoding.ASCII.GetBytes("Source Engine Query\0")];
            await client.SendAsync(query, new IPEndPoint(address, queryPort), timeoutCts.Token);
            UdpReceiveResult reply = await client.ReceiveAsync(timeoutCts.Token);
            return reply.Buffer.Length >= 5 && reply.Buffer.Take(4).All(value => value == 0xFF);
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException) { return false; }
    }

    /// <summary>
    /// A missing, locked, unreadable or malformed marker counts as no marker.
    /// </summary>
    private static GameSessionMarker? TryReadMarker(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JsonFiles.Read<GameSessionMarker>(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Best-effort delete: I/O and access errors are swallowed, and the marker simply stays on
    /// disk.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Appends arguments in the given order; each becomes a separate argument for the child
    /// process.
    /// </summary>
    private static void Add(ProcessStartInfo start, params string[] arguments)
    {
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
    }

}
