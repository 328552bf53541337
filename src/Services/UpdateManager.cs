using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarteDex.Windows.Services;

/// <summary>
/// One release as the update feed describes it: a JSON object with version, releaseNotes, htmlUrl
/// and downloadUrl.
/// </summary>
public sealed class AppUpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public string HtmlUrl { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

/// <summary>
/// Reads the update feed, downloads a newer release into the temp folder and opens it.
/// </summary>
public sealed class UpdateManager
{
    /// <summary>
    /// Used unless AppSettings.CustomUpdateFeedURL names another feed.
    /// </summary>
    public const string DefaultFeedUrl = "https://app.example/update.json";

    private static readonly JsonSerializerOptions FeedOptions = new(JsonSerializerDefaults.Web);

    public static UpdateManager Instance { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private CancellationTokenSource? _downloadCancel;

    private UpdateManager()
    {
    }

    /// <summary>
    /// The assembly's version in three parts, e.g. "1.2.0".
    /// </summary>
    public string CurrentAppVersion =>
        (typeof(UpdateManager).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// The feed's release when its version is newer than the running one, else null. A version
    /// may carry a leading "v"; one that does not parse is never newer.
    /// </summary>
    public async Task<AppUpdateInfo?> CheckForUpdateAsync(string feedUrl)
    {
        var info = await _http.GetFromJsonAsync<AppUpdateInfo>(feedUrl, FeedOptions).ConfigureAwait(false);
        if (info is null || !TryParseVersion(info.Version, out var offered) ||
            !TryParseVersion(CurrentAppVersion, out var current))
        {
            return null;
        }

        return offered > current ? info : null;
    }

    /// <summary>
    /// Downloads DownloadUrl into the temp folder and returns the file's path. Percentage is a
    /// fraction from 0 to 1; Total is 0 or less when the server gives no length. Throws on an HTTP
    /// error, and OperationCanceledException after CancelDownload; a partial file is removed.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(AppUpdateInfo info,
        IProgress<(double Percentage, long Current, long Total)>? progress)
    {
        using var cancel = new CancellationTokenSource();
        _downloadCancel = cancel;
        string? path = null;
        try
        {
            using var response = await _http.GetAsync(info.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1;

            var name = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
            path = Path.Combine(Path.GetTempPath(),
                string.IsNullOrEmpty(name) ? $"GarteDex-{info.Version}-setup.exe" : name);

            await using var source = await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false);
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long current = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel.Token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token).ConfigureAwait(false);
                    current += read;
                    progress?.Report((total > 0 ? (double)current / total : 0, current, total));
                }
            }

            return path;
        }
        catch
        {
            if (path is not null)
            {
                try { File.Delete(path); } catch { }
            }
            throw;
        }
        finally
        {
            Interlocked.CompareExchange(ref _downloadCancel, null, cancel);
        }
    }

    /// <summary>
    /// Cancels a running download; without one it does nothing.
    /// </summary>
    public void CancelDownload()
    {
        try { _downloadCancel?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void OpenDownloadedFile(string path) => OpenWithShell(path);

    public void OpenInBrowser(string url) => OpenWithShell(url);

    private static void OpenWithShell(string target)
    {
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        var trimmed = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        return Version.TryParse(trimmed, out version!);
    }
}
