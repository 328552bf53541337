/*
 * Drives the native conversion core through NativeCore's qt_ functions on real files in a
 * temporary non-ASCII folder. Each batch gets a Run, whose callback queues every progress event
 * and sets Done once as many tasks have reached Completed, Failed or Skipped as there were files.
 * RunBatch starts a batch and blocks until that happens. The tests cover a lossless JPEG to JXL to
 * JPEG round trip, input of the wrong format, an existing output, cancelling mid-batch, and
 * hardware detection.
 */
using System.Collections.Concurrent;
using GarteDex.Windows.Native;
using Xunit;

namespace GarteDex.Tests;

/// <summary>
/// The native core through NativeCore, as the app calls it. Its batch state is process-wide, so
/// these tests stay in one class and run one after another.
/// </summary>
public sealed class NativeCoreTests : IDisposable
{
    /// <summary>
    /// Every test JPEG is a copy of these bytes, and they are the reference for the byte-for-byte
    /// comparisons after restoring or cancelling.
    /// </summary>
    private static readonly byte[] Photo =
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "photo.jpg"));

    // A non-ASCII folder, so that every path has to reach the core as UTF-8.
    private readonly string _dir = Directory.CreateTempSubdirectory("gartedex-core-照片-").FullName;

    /// <summary>
    /// xUnit builds a new instance per test and disposes it afterwards, so each test gets its own
    /// folder and every output is removed with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Run
    {
        /// <summary>
        /// The queue and the Interlocked counter let callbacks arriving from different threads
        /// record events and count finishes without losing any.
        /// </summary>
        public readonly ConcurrentQueue<(long Id, QTTaskStatus Status, long Saved, string Error)> Events = new();
        public readonly ManualResetEventSlim Done = new();
        public readonly NativeCore.ProgressCallback Callback;
        private int _finished;

        public Run(int count)
        {
            Callback = (id, status, _, saved, error, _) =>
            {
                Events.Enqueue((id, status, saved, error));
                // The pattern binds before &&, so only final statuses are counted; with one file,
                // its first Completed, Failed or Skipped event sets Done, while Verifying events
                // are just queued.
                if (status is QTTaskStatus.Completed or QTTaskStatus.Failed or QTTaskStatus.Skipped &&
                    Interlocked.Increment(ref _finished) == count)
                {
                    Done.Set();
                }
            };
        }

        /// <summary>
        /// Returns the most recent event for that task; Last throws if the task never reported.
        /// </summary>
        public (long Id, QTTaskStatus Status, long Saved, string Error) Final(long id) =>
            Events.Last(e => e.Id == id);
    }

    private static Run RunBatch(string[] files, ConversionMode mode)
    {
        var run = new Run(files.Length);
        NativeCore.qt_start_batch(files, files.Length, mode, 2, 7, true, run.Callback, 0);
        // A timeout fails the test with a message instead of hanging the run.
        Assert.True(run.Done.Wait(TimeSpan.FromSeconds(60)), "the batch did not finish");
        return run;
    }

    private string PhotoAt(string name)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, Photo);
        return path;
    }

    [Fact]
    public void Shrink_WritesSmallerJxl_AndRestoreRebuildsTheIdenticalJpeg()
    {
        var jpg = PhotoAt("photo.jpg");
        var jxl = Path.Combine(_dir, "photo.jxl");

        var shrink = RunBatch(new[] { jpg }, ConversionMode.ShrinkJpeg);
        var done = shrink.Final(0);
        Assert.Equal(QTTaskStatus.Completed, done.Status);
        Assert.Contains(shrink.Events, e => e.Status == QTTaskStatus.Verifying);
        // Saved is the JPEG's size minus the written JXL's size.
        Assert.Equal(Photo.Length - new FileInfo(jxl).Length, done.Saved);
        Assert.True(done.Saved > 0, "the JXL is not smaller than the JPEG");

        // Moving the original aside frees photo.jpg, so the restore must recreate it; an existing
        // destination would instead be skipped, as the next-but-one test shows.
        File.Move(jpg, Path.Combine(_dir, "original.jpg"));
        var restore = RunBatch(new[] { jxl }, ConversionMode.JxlToJpeg);
        Assert.Equal(QTTaskStatus.Completed, restore.Final(0).Status);
        Assert.Contains(restore.Events, e => e.Status == QTTaskStatus.Verifying);
        Assert.Equal(Photo, File.ReadAllBytes(jpg));
        // The restore reports the same amount as a negative saving, since the file grows back to
        // the JPEG's size.
        Assert.Equal(-done.Saved, restore.Final(0).Saved);
    }

    [Fact]
    public void WrongInput_FailsWithItsMessage_AndLeavesNoOutput()
    {
        var fakeJpg = Path.Combine(_dir, "text.jpg");
        File.WriteAllText(fakeJpg, "not a photo");
        var fakeJxl = Path.Combine(_dir, "other.jxl");
        File.WriteAllText(fakeJxl, "not a photo either");

        var shrink = RunBatch(new[] { fakeJpg }, ConversionMode.ShrinkJpeg).Final(0);
        var restore = RunBatch(new[] { fakeJxl }, ConversionMode.JxlToJpeg).Final(0);

        // The error text is the core's exact message, and it differs between the two modes.
        Assert.Equal((QTTaskStatus.Failed, "not a JPEG file"), (shrink.Status, shrink.Error));
        Assert.Equal((QTTaskStatus.Failed, "not a JPEG XL file"), (restore.Status, restore.Error));
        Assert.False(File.Exists(Path.Combine(_dir, "text.jxl")));
        Assert.False(File.Exists(Path.Combine(_dir, "other.jpg")));
    }

    [Fact]
    public void ExistingDestination_IsSkippedAndLeftAsItWas()
    {
        var jpg = PhotoAt("kept.jpg");
        var jxl = Path.Combine(_dir, "kept.jxl");
        File.WriteAllText(jxl, "already here");

        var run = RunBatch(new[] { jpg }, ConversionMode.ShrinkJpeg);

        Assert.Equal(QTTaskStatus.Skipped, run.Final(0).Status);
        Assert.Equal("already here", File.ReadAllText(jxl));
    }

    [Fact]
    public void Cancel_ReturnsAfterTheWorkers_AndLeavesUnfinishedFilesWithoutOutput()
    {
        var files = Enumerable.Range(0, 8).Select(i => PhotoAt($"p{i}.jpg")).ToArray();
        var run = new Run(files.Length);
        // Eight files and no wait, so the cancel arrives while tasks are still queued or running.
        NativeCore.qt_start_batch(files, files.Length, ConversionMode.ShrinkJpeg, 1, 9, true, run.Callback, 0);

        // Events are counted right after the cancel returns; the count staying unchanged after 300
        // ms shows no callback fires once qt_cancel_batch has returned.
        NativeCore.qt_cancel_batch();
        var seen = run.Events.Count;
        Thread.Sleep(300);

        Assert.Equal(seen, run.Events.Count);
        Assert.False(run.Done.IsSet);
        // For each file a JXL exists exactly when its Completed event was seen, and every source
        // JPEG is unchanged whether or not it was converted.
        for (var i = 0; i < files.Length; i++)
        {
            var finished = run.Events.Any(e => e.Id == i && e.Status == QTTaskStatus.Completed);
            Assert.Equal(finished, File.Exists(Path.ChangeExtension(files[i], ".jxl")));
            Assert.Equal(Photo, File.ReadAllBytes(files[i]));
        }

        NativeCore.qt_cancel_batch(); // with nothing running it returns at once
        // Keeps run, and so the callback delegate the core was given, reachable until here, so the
        // garbage collector cannot reclaim it while the core may still call it.
        GC.KeepAlive(run);
    }

    [Fact]
    public void DetectHardware_ReportsTheProcessorCountAndAName()
    {
        var info = NativeCore.qt_detect_hardware();

        Assert.Equal(Environment.ProcessorCount, info.TotalCores);
        // Every core is counted as either a performance or an efficiency core.
        Assert.Equal(info.TotalCores, info.PerformanceCores + info.EfficiencyCores);
        Assert.False(string.IsNullOrWhiteSpace(info.ChipName));
    }
}
