/*
 * Shows an available update in a dialog, downloads it with live progress, then lets the user open
 * the downloaded file. The primary button works in two phases, tracked by _isDownloading and
 * _isReadyToInstall. The first click starts the download and keeps the dialog open. A click after
 * a successful download opens the file and lets the dialog close. The secondary button opens a
 * release page, and the close button cancels a running download through UpdateManager.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GarteDex.Windows.Services;
using GarteDex.Windows.Helpers;

namespace GarteDex.Windows.Dialogs;

public sealed partial class UpdateDialog : ContentDialog
{
    private readonly AppUpdateInfo _info;
    /// <summary>
    /// True only while DownloadUpdateAsync is awaited; it blocks a second start and tells the close
    /// handler to cancel.
    /// </summary>
    private bool _isDownloading;
    /// <summary>
    /// Set only after a successful download, together with _downloadedFilePath.
    /// </summary>
    private bool _isReadyToInstall;
    private string? _downloadedFilePath;

    public UpdateDialog(AppUpdateInfo info)
    {
        InitializeComponent();
        _info = info;

        VersionBadgeText.Text = $"v{info.Version}";
        CurrentVersionSubText.Text = $"当前版本: v{UpdateManager.Instance.CurrentAppVersion} · 建议更新以获得最佳体验";
        // Fixed fallback text replaces notes that are null, empty or whitespace.
        ReleaseNotesTextBlock.Text = !string.IsNullOrWhiteSpace(info.ReleaseNotes) ? info.ReleaseNotes : "修复若干已知问题，优化转码性能与稳定性。";

        PrimaryButtonClick += OnPrimaryButtonClick;
        SecondaryButtonClick += OnSecondaryButtonClick;
        CloseButtonClick += OnCloseButtonClick;
    }

    private async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Second phase: Cancel is left unset, so the dialog closes after opening the file.
        if (_isReadyToInstall && !string.IsNullOrEmpty(_downloadedFilePath))
        {
            UpdateManager.Instance.OpenDownloadedFile(_downloadedFilePath);
            return;
        }

        // Keeps the dialog open for a new download and for clicks during one.
        args.Cancel = true;
        if (_isDownloading) return;

        _isDownloading = true;
        IsPrimaryButtonEnabled = false;
        DownloadingPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        ReadyToInstallPanel.Visibility = Visibility.Collapsed;
        CloseButtonText = "取消下载";

        var progress = new Progress<(double Percentage, long Current, long Total)>(report =>
        {
            // Each report is queued onto the dialog's dispatcher before any control is touched.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Percentage is a fraction, so 0.456 becomes 45.6, stays inside 0..100 and
                // truncates to 45.
                var percent = (int)Math.Clamp(report.Percentage * 100, 0, 100);
                DownloadProgressBar.Value = percent;
                DownloadProgressPercentText.Text = $"正在下载更新包… {percent}%";
                // A Total of zero or less is treated as unknown, so only the bytes received so far
                // are shown.
                if (report.Total > 0)
                {
                    DownloadProgressBytesText.Text = $"{ByteSizeFormatter.Format(report.Current)} / {ByteSizeFormatter.Format(report.Total)}";
                }
                else
                {
                    DownloadProgressBytesText.Text = ByteSizeFormatter.Format(report.Current);
                }
            });
        });

        try
        {
            _downloadedFilePath = await UpdateManager.Instance.DownloadUpdateAsync(_info, progress);
            _isDownloading = false;
            _isReadyToInstall = true;
            DownloadingPanel.Visibility = Visibility.Collapsed;
            ReadyToInstallPanel.Visibility = Visibility.Visible;
            PrimaryButtonText = "立即打开/安装";
            CloseButtonText = "完成";
            IsPrimaryButtonEnabled = true;
        }
        catch (Exception ex)
        {
            // On failure the primary button is re-enabled for a retry, and _isReadyToInstall stays
            // false.
            _isDownloading = false;
            DownloadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = ex.Message;
            IsPrimaryButtonEnabled = true;
            CloseButtonText = "稍后提醒";
        }
    }

    private void OnSecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Keeps the dialog open after launching the browser.
        args.Cancel = true;
        var url = !string.IsNullOrWhiteSpace(_info.HtmlUrl) ? _info.HtmlUrl : "https://app.example";
        UpdateManager.Instance.OpenInBrowser(url);
    }

    private void OnCloseButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The dialog closes either way, but only a running download is cancelled.
        if (_isDownloading)
        {
            UpdateManager.Instance.CancelDownload();
        }
    }
}
