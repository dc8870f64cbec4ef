using Launcher.Core.IO;

namespace Launcher.Core.Transport;

/// <summary>
/// Coordinates several independently verifiable FTPS range transfers for one large
/// file, then atomically publishes the assembled `.part`. Malformed network ranges are
/// rejected before any data socket can be opened.
/// </summary>
internal static class SegmentedDownload
{
    /// <summary>
    /// Chooses at most the configured stream cap while keeping segments at or above the
    /// adapter's chosen target size. A one-byte file therefore yields only one segment.
    /// </summary>
    internal static int CalculateSegmentCount(long expectedSize, long targetSegmentBytes, int maximumParallelDownloads)
    {
        if (expectedSize < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize));
        }

        if (targetSegmentBytes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(targetSegmentBytes));
        }

        if (maximumParallelDownloads is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumParallelDownloads));
        }

        // Ceiling division: 10 bytes with a target of 4 gives 1 + 9/4 = 3 segments, then capped at
        // maximumParallelDownloads.
        return (int)Math.Min(1 + ((expectedSize - 1) / targetSegmentBytes), maximumParallelDownloads);
    }

    internal static async Task DownloadAsync(
        IRepositoryRangeReader repository,
        string remotePath,
        string localPartPath,
        long expectedSize,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var count = CalculateSegmentCount(expectedSize, repository.TargetSegmentBytes, repository.MaximumParallelDownloads);
        // Files that plan to only one segment are rejected here; this path requires at least two.
        if (count < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize), "Für einen segmentierten Download werden mindestens zwei Segmente benötigt.");
        }

        var partial = Path.GetFullPath(localPartPath);
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        if (File.Exists(partial))
        {
            // Segment names contain their byte offset and length. A monolithic `.part`
            // has no such proof and must not be mistaken for already-transferred data.
            if (new FileInfo(partial).Length != 0)
            {
                throw new InvalidOperationException("Ein segmentierter Download darf keine monolithische Teilübertragung überschreiben.");
            }

            // Only an empty monolithic .part reaches this point, and it is deleted so the
            // assembled file can take its place.
            File.Delete(partial);
        }

        var assemblyPath = partial + ".assembling";
        // A leftover assembly file comes from an interrupted run and is rebuilt from the segments.
        if (File.Exists(assemblyPath))
        {
            File.Delete(assemblyPath);
        }

        var segmentDirectory = partial + ".segments";
        Directory.CreateDirectory(segmentDirectory);
        FileSystemSafety.RejectReparsePoints(segmentDirectory);

        var ranges = Enumerable.Range(0, count)
            .Select(index => CreateRange(segmentDirectory, expectedSize, count, index))
            .ToArray();

        // Files that do not match the current range layout are stale and removed.
        // Subdirectories indicate an unrelated target, so fail before network IO.
        RemoveStaleSegmentFiles(segmentDirectory, ranges.Select(range => range.LocalPath));

        var completedPerSegment = new long[count];
        long completedTotal = 0;
        for (var index = 0; index < ranges.Length; index++)
        {
            var existing = File.Exists(ranges[index].LocalPath)
                ? new FileInfo(ranges[index].LocalPath).Length
                : 0L;
            // A segment file longer than its range cannot be a valid prefix, so that segment
            // restarts from zero.
            if (existing > ranges[index].Length)
            {
                File.Delete(ranges[index].LocalPath);
                existing = 0;
            }

            completedPerSegment[index] = existing;
            completedTotal += existing;
        }

        var progressGate = new object();
        // The first report includes bytes already on disk, so resumed downloads do not appear to
        // start at zero.
        progress?.Report(new TransferProgress(remotePath, completedTotal, expectedSize));
        var transfers = ranges.Select((range, index) => repository.DownloadRangeAsync(
            remotePath,
            range.LocalPath,
            range.Offset,
            range.Length,
            new InlineProgress(value =>
            {
                // Range callbacks may arrive on several threads; the lock keeps completedTotal and
                // the per-segment array consistent.
                lock (progressGate)
                {
                    // Clamping keeps one segment from adding more than its own length to the
                    // total, or a negative amount.
                    var segmentCompleted = Math.Clamp(value.TransferredBytes, 0, range.Length);
                    // Only the change since this segment's last report is added, so repeated
                    // reports are not counted twice.
                    completedTotal += segmentCompleted - completedPerSegment[index];
                    completedPerSegment[index] = segmentCompleted;
                    progress?.Report(new TransferProgress(remotePath, completedTotal, expectedSize));
                }
            }),
            cancellationToken));

        // The client implementation owns bounded parallelism and independent FTPS
        // sessions. Waiting for every range here leaves the published file untouched
        // when any range is malformed, incomplete, or unauthenticated.
        await Task.WhenAll(transfers);

        foreach (var range in ranges)
        {
            var segment = new FileInfo(range.LocalPath);
            // A segment whose length differs from its range is rejected before any bytes are
            // assembled.
            if (!File.Exists(range.LocalPath) || segment.Length != range.Length)
            {
                throw new InvalidDataException("Ein FTPS-Downloadsegment ist unvollständig.");
            }
        }

        // The published file is replaced only after all inputs and the complete output
        // are known-good. A crash leaves the last ordinary target untouched and can
        // safely restart this fixed planner/range layout.
        try
        {
            await using (var output = new FileStream(assemblyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                // Segments are concatenated in index order, which is also offset order, so the
                // bytes land in their original positions.
                foreach (var range in ranges)
                {
                    await using var input = new FileStream(range.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                    await input.CopyToAsync(output, 1 << 20, cancellationToken);
                }

                await output.FlushAsync(cancellationToken);
            }

            // The size check catches a segment that changed between verification and copying.
            if (new FileInfo(assemblyPath).Length != expectedSize)
            {
                throw new InvalidDataException("Der zusammengesetzte FTPS-Download hat eine unerwartete Größe.");
            }

            File.Move(assemblyPath, partial, overwrite: true);
        }
        catch
        {
            if (File.Exists(assemblyPath))
            {
                File.Delete(assemblyPath);
            }

            throw;
        }

        // Segments are removed only after the assembled .part is in place, so a failure earlier
        // can still resume from them.
        DeleteResumeState(partial);
        progress?.Report(new TransferProgress(remotePath, expectedSize, expectedSize));
    }

    internal static void DeleteResumeState(string localPartPath)
    {
        var partial = Path.GetFullPath(localPartPath);
        var assemblyPath = partial + ".assembling";
        if (File.Exists(assemblyPath))
        {
            File.Delete(assemblyPath);
        }

        var segmentDirectory = partial + ".segments";
        if (!Directory.Exists(segmentDirectory))
        {
            return;
        }

        FileSystemSafety.RejectReparsePoints(segmentDirectory);
        // Subdirectories are refused here as in the planner, so the non-recursive delete below
        // never meets a tree.
        if (Directory.EnumerateDirectories(segmentDirectory).Any())
        {
            throw new InvalidDataException("Das Segmentverzeichnis enthält unerwartete Unterverzeichnisse.");
        }

        foreach (var file in Directory.EnumerateFiles(segmentDirectory))
        {
            File.Delete(file);
        }

        Directory.Delete(segmentDirectory, recursive: false);
    }

    private static SegmentRange CreateRange(string directory, long expectedSize, int count, int index)
    {
        // The first `remainder` segments own one byte each. This produces contiguous,
        // non-overlapping half-open ranges whose sum is exactly expectedSize.
        var baseLength = expectedSize / count;
        var remainder = expectedSize % count;
        // Example: 10 bytes in 3 segments gives base 3, remainder 1, so offsets 0, 4, 7 with
        // lengths 4, 3, 3.
        var offset = checked((baseLength * index) + Math.Min(index, remainder));
        var length = baseLength + (index < remainder ? 1 : 0);
        // Offset and length in the name mean a different layout yields different names, so older
        // segments count as stale.
        var name = $"{index:D2}-{offset}-{length}.part";
        return new SegmentRange(offset, length, Path.Combine(directory, name));
    }

    private sealed record SegmentRange(long Offset, long Length, string LocalPath);

    private static void RemoveStaleSegmentFiles(string directory, IEnumerable<string> expectedPaths)
    {
        // The comparison ignores case, matching case-insensitive file systems where differently
        // cased names are one file.
        var expected = expectedPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The fixed planner has no subdirectories. Rejecting them avoids recursion and
        // prevents the launcher from interpreting unrelated content as a resumable range.
        if (Directory.EnumerateDirectories(directory).Any())
        {
            throw new InvalidDataException("Das Segmentverzeichnis enthält unerwartete Unterverzeichnisse.");
        }

        foreach (var existing in Directory.EnumerateFiles(directory))
        {
            if (!expected.Contains(Path.GetFullPath(existing)))
            {
                File.Delete(existing);
            }
        }
    }

    /// <summary>Small synchronous adapter from a callback to IProgress.</summary>
    private sealed class InlineProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }
}
