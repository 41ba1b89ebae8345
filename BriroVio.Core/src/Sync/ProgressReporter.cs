/*
 * Counts bytes and finished files with interlocked updates and turns them into InstallProgress
 * snapshots for an optional sink. Each AddBytes or FileDone call tries to report. Under a lock, a
 * report less than 100 ms after the last one is dropped, and a queue of timed byte totals gives a
 * rate over about three seconds, from which the time left is estimated. Finish forces a last
 * report with phase Done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace BriroVio.Core.Sync;

/// <summary>
/// Thread-safe progress tracker shared across the parallel downloader and the
/// sequential apply step.
///
/// The rate comes from a short sliding window (about three seconds) so it is
/// stable, and the ETA is derived from that smoothed rate. Reports are throttled
/// to one every 100 ms unless forced.
/// </summary>
internal sealed class ProgressReporter
{
    private IProgress<InstallProgress>? sink;
    private InstallPhase phase;
    private long bytesTotal;
    private int filesTotal;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Queue<(long Ms, long Bytes)> samples = new();
    private long bytesDone;
    private int filesDone;
    /// <summary>
    /// Starting at -1000 lets the first report pass the 100 ms throttle.
    /// </summary>
    private long lastReportMs = -1000;

    public ProgressReporter(IProgress<InstallProgress>? sink, InstallPhase phase, long bytesTotal, int filesTotal)
    {
        this.sink = sink;
        this.phase = phase;
        this.bytesTotal = bytesTotal;
        this.filesTotal = filesTotal;
    }

    public long BytesDone => Interlocked.Read(ref bytesDone);

    public void AddBytes(long delta)
    {
        Interlocked.Add(ref bytesDone, delta);
        Report();
    }

    public void FileDone()
    {
        Interlocked.Increment(ref filesDone);
        Report();
    }

    public void Finish() => Report(force: true, overridePhase: InstallPhase.Done);

    private void Report(bool force = false, InstallPhase? overridePhase = null)
    {
        if (sink is null)
        {
            return;
        }
        long nowMs = clock.ElapsedMilliseconds;
        InstallProgress progress;
        lock (samples)
        {
            if (!force && nowMs - lastReportMs < 100)
            {
                return;
            }
            lastReportMs = nowMs;
            long bytesDone = BytesDone;
            samples.Enqueue((nowMs, bytesDone));
            // At least one sample always stays; with samples at 0, 2000 and 3500 ms and now 3500,
            // only the 0 sample is dropped.
            while (samples.Count > 1 && nowMs - samples.Peek().Ms > 3000)
            {
                samples.Dequeue();
            }
            var oldest = samples.Peek();
            double seconds = (nowMs - oldest.Ms) / 1000.0;
            // A span of 0.2 s or less gives rate 0; a 1.5 s span that gained 3,000,000 bytes gives
            // 2,000,000 bytes per second.
            double rate =
                seconds > 0.2 ? Math.Max(0.0, (bytesDone - oldest.Bytes) / seconds) : 0.0;
            // No estimate when the rate is 1 byte per second or less, or no bytes remain.
            TimeSpan? estimatedRemaining =
                (rate > 1.0 && bytesTotal > bytesDone)
                    ? TimeSpan.FromSeconds((bytesTotal - bytesDone) / rate)
                    : null;
            progress = new InstallProgress(
                overridePhase ?? phase,
                bytesDone,
                bytesTotal,
                Volatile.Read(ref filesDone),
                filesTotal,
                rate,
                estimatedRemaining
            );
        }
        // Reporting happens outside the lock, so a slow sink does not hold up other threads'
        // counting.
        sink.Report(progress);
    }
}
