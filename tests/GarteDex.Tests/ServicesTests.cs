/*
 * Tests three services against real resources. LaunchPath turns a launch argument into the full
 * path of an existing file. SingleInstanceManager lets only one holder own the instance and passes
 * a later launch's arguments to it through a static event. UpdateManager.Instance reads a version
 * feed and downloads an installer, both from a LocalHttpServer on this machine, reporting progress
 * and stopping on cancel or an HTTP error.
 */
using System.Net;
using GarteDex.Windows.Infrastructure;
using GarteDex.Windows.Services;
using Xunit;

namespace GarteDex.Tests;

public class LaunchPathTests
{
    [Fact]
    public void NormalizeFromArguments_TakesQuotedExistingPaths_AndRejectsMissingOrBlankOnes()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Leading and trailing spaces and the surrounding quotes are stripped, and the result
            // equals Path.GetFullPath of the file.
            Assert.Equal(Path.GetFullPath(file), LaunchPath.NormalizeFromArguments($"  \"{file}\" "));
            Assert.Null(LaunchPath.NormalizeFromArguments(file + ".missing"));
            // A quoted empty argument gives null, just as a path to a missing file does.
            Assert.Null(LaunchPath.NormalizeFromArguments("  \"\"  "));
        }
        finally
        {
            File.Delete(file);
        }
    }
}

public class SingleInstanceManagerTests
{
    [Fact]
    public async Task SecondAcquisition_ReturnsFalse_AndHandsItsArgumentsToTheFirst()
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // thread that raises ArgumentsReceived.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string[]> handler = args => received.TrySetResult(args);
        // The handler is attached before any acquisition, so the second attempt's arguments cannot
        // arrive before anyone listens.
        SingleInstanceManager.ArgumentsReceived += handler;
        Assert.True(SingleInstanceManager.TryAcquireSingleInstance(Array.Empty<string>(), out var first));
        try
        {
            var args = new[] { "--compress", "/photos/a b.jpg" };
            // The second attempt loses, yet its handle is still disposed; the argument containing
            // a space must reach the first holder as one element.
            Assert.False(SingleInstanceManager.TryAcquireSingleInstance(args, out var second));
            second.Dispose();
            // WaitAsync bounds the wait at ten seconds, so a lost message fails the test instead
            // of hanging it.
            Assert.Equal(args, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            first.Dispose();
            // The event is static, so removing the handler keeps it from outliving this test.
            SingleInstanceManager.ArgumentsReceived -= handler;
        }

        // Disposing released the instance: the next process is first again.
        Assert.True(SingleInstanceManager.TryAcquireSingleInstance(Array.Empty<string>(), out var next));
        next.Dispose();
    }
}

public class UpdateManagerTests
{
    /// <summary>
    /// Collects every progress report; the lock guards the list, and OnReport lets a test act on
    /// each report as it arrives.
    /// </summary>
    private sealed class Recorder : IProgress<(double Percentage, long Current, long Total)>
    {
        public readonly List<(double Percentage, long Current, long Total)> Reports = new();
        public Action? OnReport;

        public void Report((double Percentage, long Current, long Total) value)
        {
            lock (Reports) Reports.Add(value);
            OnReport?.Invoke();
        }
    }

    [Fact]
    public async Task CheckForUpdate_ReturnsOnlyANewerVersion()
    {
        // A feed announcing the running version must yield null, so only a strictly newer version
        // counts as an update.
        var current = UpdateManager.Instance.CurrentAppVersion;
        using var newer = new LocalHttpServer(LocalHttpServer.Feed("v99.0.0"));
        using var same = new LocalHttpServer(LocalHttpServer.Feed(current));

        var info = await UpdateManager.Instance.CheckForUpdateAsync(newer.Url + "feed.json");

        Assert.NotNull(info);
        // Version, notes and download URL come straight from the feed that LocalHttpServer.Feed
        // serves.
        Assert.Equal(("v99.0.0", "notes", "https://app.example/setup.exe"), (info.Version, info.ReleaseNotes, info.DownloadUrl));
        Assert.Null(await UpdateManager.Instance.CheckForUpdateAsync(same.Url + "feed.json"));
    }

    [Fact]
    public async Task Download_ReportsProgress_AndReturnsTheServedBytes()
    {
        // 300,000 bytes whose values follow their position (i * 7 truncated to a byte), so a
        // missing, repeated or shifted block would make the comparison fail.
        var payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        using var server = new LocalHttpServer(context => LocalHttpServer.Send(context, payload, "application/octet-stream"));
        var recorder = new Recorder();

        // A unique file name per run keeps downloads from meeting each other in the temp folder,
        // where the URL's last segment names the saved file, as the cancel test checks.
        var path = await UpdateManager.Instance.DownloadUpdateAsync(
            new AppUpdateInfo { Version = "2.0.0", DownloadUrl = server.Url + $"setup-{Guid.NewGuid():N}.bin" }, recorder);
        try
        {
            Assert.Equal(payload, File.ReadAllBytes(path));
            // The last report is complete: fraction 1.0 with current equal to total, 300,000 bytes
            // each.
            Assert.Equal((1.0, payload.Length, payload.Length), recorder.Reports[^1]);
            Assert.All(recorder.Reports, r => Assert.InRange(r.Percentage, 0, 1));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Download_ThrowsWhenCancelledOrRefused()
    {
        var release = new TaskCompletionSource();
        using var server = new LocalHttpServer(async context =>
        {
            if (context.Request.Url!.AbsolutePath.EndsWith("missing.bin"))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            // Half the promised bytes, then nothing until the test ends.
            context.Response.ContentLength64 = 200_000;
            await context.Response.OutputStream.WriteAsync(new byte[100_000]);
            await context.Response.OutputStream.FlushAsync();
            // Holds the response open, so the download stalls after the first 100,000 bytes until
            // the test releases it.
            await release.Task;
        });
        var name = $"slow-{Guid.NewGuid():N}.bin";
        // The first progress report cancels the download, which must then throw and leave no
        // partial file named after the URL.
        var recorder = new Recorder { OnReport = UpdateManager.Instance.CancelDownload };
        try
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateManager.Instance.DownloadUpdateAsync(
                new AppUpdateInfo { DownloadUrl = server.Url + name }, recorder));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name)));
            // A 404 answer surfaces as HttpRequestException, and a null progress sink is accepted.
            await Assert.ThrowsAsync<HttpRequestException>(() => UpdateManager.Instance.DownloadUpdateAsync(
                new AppUpdateInfo { DownloadUrl = server.Url + "missing.bin" }, null));
        }
        finally
        {
            // Lets the stalled handler finish so the server can shut down when disposed.
            release.TrySetResult();
        }
    }
}
