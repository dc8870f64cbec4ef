/*
 * Installs a launcher update package by extracting it into a new staging directory beside the
 * installation, moving the current installation aside as a backup and moving staging into its
 * place. A caller-supplied check then starts the new executable with a fresh temporary health-file
 * path. If that check fails or throws, the new directory is removed, the backup is moved back and
 * the optional callback receives the restored executable path. On success the backup is deleted;
 * the finally block removes any leftover staging directory.
 */
using System.Text;
using Launcher.Core.IO;

namespace Launcher.Core.Updating;

public static class AtomicApplicationUpdater
{
    /// <summary>Replaces the installation directory with the extracted package and atomically swaps it.</summary>
    public static async Task ApplyAsync(string packagePath, string installDirectory, string launcherExecutable, Func<string,string,CancellationToken,Task<bool>> startAndConfirmHealth, Action<string>? restartPreviousVersion = null, CancellationToken cancellationToken = default)
    {
        // Trimming the trailing separator makes GetParent return the real parent rather than the
        // directory itself.
        installDirectory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(installDirectory)) throw new DirectoryNotFoundException("Launcher-Installationsverzeichnis fehlt.");
        FileSystemSafety.RejectReparsePoints(installDirectory);
        var parent = Directory.GetParent(installDirectory)?.FullName ?? throw new InvalidOperationException("Installationsverzeichnis hat kein Elternverzeichnis.");
        var token = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(installDirectory))[..12];
        // Staging sits in the same parent so both Directory.Move calls stay on one volume, which a
        // move needs.
        var staging = Path.Combine(parent, ".velrora-launcher-update-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(parent, ".velrora-launcher-previous-" + token);
        Directory.CreateDirectory(staging);
        bool previousMoved = false;
        try
        {
            // Extraction and the executable check finish before the live installation is touched,
            // so a bad package leaves it in place.
            await SafeArchive.ExtractAsync(packagePath, staging, 2L * 1024 * 1024 * 1024, 20000, cancellationToken);
            if (!File.Exists(SafePaths.ResolveUnderRoot(staging, launcherExecutable))) throw new InvalidDataException("Launcher-Programm fehlt im Updatepaket.");
            if (Directory.Exists(backup)) { FileSystemSafety.RejectReparsePoints(backup); Directory.Delete(backup, true); }
            Directory.Move(installDirectory, backup); previousMoved = true;
            try
            {
                Directory.Move(staging, installDirectory);
                var healthFile = Path.Combine(Path.GetTempPath(), "MelnoTor-health-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var exe = SafePaths.ResolveUnderRoot(installDirectory, launcherExecutable);
                    if (!await startAndConfirmHealth(exe, healthFile, cancellationToken)) throw new InvalidOperationException("Aktualisierter Launcher hat den Gesundheitstest nicht bestätigt.");
                }
                finally { try { File.Delete(healthFile); } catch { } }
            }
            catch (Exception primary)
            {
                try
                {
                    // Directory.Move fails if the target exists, so the new files go first.
                    if (Directory.Exists(installDirectory)) Directory.Delete(installDirectory, true);
                    Directory.Move(backup, installDirectory);
                    previousMoved = false;
                    restartPreviousVersion?.Invoke(SafePaths.ResolveUnderRoot(installDirectory, launcherExecutable));
                }
                catch (Exception rollback) { throw new AggregateException("Launcher-Update und automatischer Rollback sind fehlgeschlagen.", primary, rollback); }
                // After a successful rollback the original failure is rethrown unchanged.
                throw;
            }
            // Cleared first so the finally block won't restore a backup meant for deletion.
            previousMoved = false;
            try { if (Directory.Exists(backup)) Directory.Delete(backup, true); } catch { }
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // If rollback itself failed, this restores the backup when the installation directory
            // is gone.
            if (previousMoved && !Directory.Exists(installDirectory) && Directory.Exists(backup)) Directory.Move(backup, installDirectory);
        }
    }
}
