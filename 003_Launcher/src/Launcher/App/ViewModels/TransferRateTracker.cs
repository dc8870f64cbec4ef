/*
 * Estimates transfer speed and remaining time from successive progress reports, using exponential
 * smoothing weighted by elapsed time. Add keeps the artifact, byte count and timestamp between
 * calls and restarts when the artifact changes or the byte count drops, and Reset clears that
 * state. Stopwatch supplies the timestamps unless a provider and frequency are injected.
 */
using Launcher.Core.Transport;

namespace Launcher.App.ViewModels;

internal sealed record TransferRateSample(double? BytesPerSecond, TimeSpan? Remaining);

internal sealed class TransferRateTracker
{
    private readonly Func<long> _timestampProvider;
    private readonly long _timestampFrequency;
    private string? _artifact;
    private long _lastBytes;
    private long _lastTimestamp;
    private double? _smoothedBytesPerSecond;

    public TransferRateTracker(
        Func<long>? timestampProvider = null,
        long? timestampFrequency = null)
    {
        _timestampProvider = timestampProvider ?? System.Diagnostics.Stopwatch.GetTimestamp;
        // The frequency is ticks per second, and timestamp differences are divided by it to give
        // seconds.
        _timestampFrequency = timestampFrequency ?? System.Diagnostics.Stopwatch.Frequency;
    }

    public void Reset()
    {
        _artifact = null;
        _lastBytes = 0;
        _lastTimestamp = 0;
        _smoothedBytesPerSecond = null;
    }

    public TransferRateSample Add(TransferProgress progress)
    {
        var now = _timestampProvider();
        // A new artifact or a byte count that went backwards sets a fresh baseline, and the call
        // returns no rate.
        if (!string.Equals(_artifact, progress.Artifact, StringComparison.Ordinal)
            || progress.TransferredBytes < _lastBytes)
        {
            _artifact = progress.Artifact;
            _lastBytes = progress.TransferredBytes;
            _lastTimestamp = now;
            _smoothedBytesPerSecond = null;
            return new TransferRateSample(null, null);
        }

        var elapsedSeconds = (now - _lastTimestamp) / (double)_timestampFrequency;
        var transferredSinceSample = progress.TransferredBytes - _lastBytes;
        // Reports less than 50 ms apart, or with no new bytes, leave the baseline unchanged, so
        // bytes accumulate until a later call spans enough time.
        if (elapsedSeconds >= 0.05 && transferredSinceSample > 0)
        {
            var currentBytesPerSecond = transferredSinceSample / elapsedSeconds;
            // The factor grows with elapsed time. After 1 s it is about 0.39, so a 10 MB/s reading
            // moves a smoothed 4 MB/s to about 6.4 MB/s.
            var smoothingFactor = 1 - Math.Exp(-elapsedSeconds / 2);
            _smoothedBytesPerSecond = _smoothedBytesPerSecond is null
                ? currentBytesPerSecond
                : _smoothedBytesPerSecond.Value
                  + smoothingFactor
                  * (currentBytesPerSecond - _smoothedBytesPerSecond.Value);
            _lastBytes = progress.TransferredBytes;
            _lastTimestamp = now;
        }

        TimeSpan? remaining = null;
        // A remaining time needs a positive rate and a known total, and bytes beyond the total
        // clamp to zero.
        if (_smoothedBytesPerSecond is > 0 && progress.TotalBytes is > 0)
        {
            var remainingBytes = Math.Max(
                0,
                progress.TotalBytes.Value - progress.TransferredBytes);
            remaining = TimeSpan.FromSeconds(
                remainingBytes / _smoothedBytesPerSecond.Value);
        }

        return new TransferRateSample(_smoothedBytesPerSecond, remaining);
    }
}
