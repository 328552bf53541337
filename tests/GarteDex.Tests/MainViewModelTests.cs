/*
 * Exercises MainViewModel through plain .NET calls. Saved settings are read back by a fresh
 * instance, and Scan sorts the given folders and files into JPEG and JPEG XL lists with byte
 * totals. An update check against a feed served on this machine sets AvailableUpdate, raises
 * PropertyChanged for it and stores the check time.
 */
using GarteDex.Windows.Models;
using GarteDex.Windows.ViewModels;
using Xunit;

namespace GarteDex.Tests;

/// <summary>
/// The view model's logic that needs no WinUI object; queueing, batches and the window are checked
/// by reading. Its settings file is shared, so these tests stay in one class.
/// </summary>
public class MainViewModelTests
{
    [Fact]
    public void SettingsSavedByOneViewModel_AreReadByTheNext()
    {
        var first = new MainViewModel();
        first.Settings.Concurrency = 3;
        first.Settings.CompressionEffort = 9;
        first.Settings.DeleteStrategy = DeleteStrategy.MoveToTrash;
        // The next view model sees these values only because SaveSettings wrote them first;
        // without it, the defaults or another test's saved values would come back.
        first.SaveSettings();

        var next = new MainViewModel().Settings;

        Assert.Equal((3, 9, DeleteStrategy.MoveToTrash), (next.Concurrency, next.CompressionEffort, next.DeleteStrategy));
    }

    [Fact]
    public void Scan_SortsJpegAndJxlFilesWithTheirTotals_AndIgnoresOthers()
    {
        var folder = Directory.CreateTempSubdirectory("gartedex-scan-").FullName;
        var loose = Path.Combine(Path.GetTempPath(), $"loose-{Guid.NewGuid():N}.jxl");
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "a.jpg"), new byte[10]);
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.JPEG"), new byte[20]);
            File.WriteAllBytes(Path.Combine(folder, "sub", "c.jxl"), new byte[5]);
            File.WriteAllBytes(Path.Combine(folder, "d.png"), new byte[40]);
            File.WriteAllBytes(Path.Combine(folder, "e.txt"), new byte[50]);
            File.WriteAllBytes(loose, new byte[7]);

            // The input mixes a folder, which is walked including its sub folder, a loose file,
            // and a path that does not exist, which Scan must pass over without failing.
            var scan = MainViewModel.Scan(new[] { folder, loose, Path.Combine(folder, "missing.jpg") });

            // Extensions match regardless of case (b.JPEG counts), and Order() keeps the check
            // independent of enumeration order.
            Assert.Equal(new[] { "a.jpg", "b.JPEG" }, scan.JpegFiles.Select(Path.GetFileName).Order());
            Assert.Equal(new[] { "c.jxl", Path.GetFileName(loose) }, scan.JxlFiles.Select(Path.GetFileName).Order());
            // 30 is a.jpg plus b.JPEG (10 + 20) and 12 is c.jxl plus the loose file (5 + 7); the
            // png and txt bytes are left out.
            Assert.Equal((30L, 12L), (scan.TotalJpegBytes, scan.TotalJxlBytes));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
            File.Delete(loose);
        }
    }

    [Fact]
    public async Task PrepareShellVersionUpdate_AnnouncesANewerVersion_AndRecordsTheCheck()
    {
        using var server = new LocalHttpServer(LocalHttpServer.Feed("v99.0.0"));
        var viewModel = new MainViewModel();
        viewModel.Settings.AutoCheckForUpdates = true;
        viewModel.Settings.CustomUpdateFeedURL = server.Url + "feed.json";
        // With automatic checks on and no previous check recorded, the check is due, so the method
        // must contact the feed.
        viewModel.Settings.LastCheckedDate = null;
        var announced = new List<string?>();
        viewModel.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        await viewModel.PrepareShellVersionUpdateAsync();

        Assert.Equal("v99.0.0", viewModel.AvailableUpdate?.Version);
        Assert.Contains(nameof(MainViewModel.AvailableUpdate), announced);
        // A new view model reads the settings file, so a non-null date shows the check time was
        // saved, not just set in memory.
        Assert.NotNull(new MainViewModel().Settings.LastCheckedDate);
    }
}
