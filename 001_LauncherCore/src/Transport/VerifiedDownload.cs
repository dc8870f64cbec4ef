/*
 * Downloads an artifact into a part file named after the SHA-256 of its remote path, so an
 * interrupted download can resume under the same name. A segmented download is used when the
 * reader supports ranges and the size spans more than one segment; otherwise the reader's plain
 * resumable download is used. The result must pass Hashing.VerifyFileAsync for size and hash
 * before it is renamed to ".download" and returned. A failed check deletes the part file and its
 * segment resume state.
 */
using System.Text;
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

/// <summary>
/// Lädt ein Artefakt herunter und verifiziert es vor jeder lokalen Verwendung gegen die erwartete Größe und den erwarteten SHA-256-Hash.
/// </summary>
public static class VerifiedDownload
{
    public static async Task<string> GetAsync(
        IRepositoryReader repository,
        string remotePath,
        string downloadDirectory,
        long expectedSize,
        string expectedSha256,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(downloadDirectory);
        // Ein stabiler Name pro Remote-Artefakt erlaubt das Fortsetzen nach einem Neustart; ein als Ganzes übernommenes Fragment wird trotzdem hart verifiziert.
        var partial = Path.Combine(downloadDirectory, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(remotePath)) + ".part");
        // A part file that already has the full size is verified without network access; if it
        // fails with InvalidDataException it is deleted and fetched again.
        if (File.Exists(partial) && new FileInfo(partial).Length == expectedSize)
        {
            try
            {
                await Hashing.VerifyFileAsync(partial, expectedSize, expectedSha256, cancellationToken);
                SegmentedDownload.DeleteResumeState(partial);
                var completedAssembly = Path.ChangeExtension(partial, ".download");
                File.Move(partial, completedAssembly, overwrite: true);
                return completedAssembly;
            }
            catch (InvalidDataException)
            {
                File.Delete(partial);
                SegmentedDownload.DeleteResumeState(partial);
            }
        }

        // Segmenting starts only from an absent or empty part file, and a non-empty one is resumed
        // through repository.DownloadAsync instead.
        if (repository is IRepositoryRangeReader rangeReader
            && SegmentedDownload.CalculateSegmentCount(expectedSize, rangeReader.TargetSegmentBytes, rangeReader.MaximumParallelDownloads) > 1
            && (!File.Exists(partial) || new FileInfo(partial).Length == 0))
        {
            await SegmentedDownload.DownloadAsync(rangeReader, remotePath, partial, expectedSize, progress, cancellationToken);
        }
        else
        {
            await repository.DownloadAsync(remotePath, partial, expectedSize, progress, cancellationToken);
        }

        try
        {
            await Hashing.VerifyFileAsync(partial, expectedSize, expectedSha256, cancellationToken);
        }
        catch
        {
            // Any failure here, including cancellation during hashing, discards the part file so
            // the next call starts clean.
            if (File.Exists(partial)) File.Delete(partial);
            SegmentedDownload.DeleteResumeState(partial);
            throw;
        }

        SegmentedDownload.DeleteResumeState(partial);
        var download = Path.ChangeExtension(partial, ".download");
        // Only the extension changes, so "<hash>.part" becomes "<hash>.download" in the same
        // directory.
        File.Move(partial, download, overwrite: true);
        return download;
    }
}
