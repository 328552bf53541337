using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GarteDex.Windows.Dialogs;
using GarteDex.Windows.Helpers;
using GarteDex.Windows.Models;
using GarteDex.Windows.Native;
using GarteDex.Windows.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace GarteDex.Windows;

/// <summary>
/// The one window: a toolbar, the queue of photos and the main button that starts or cancels.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set only while a dialog is showing, so that a second request made meanwhile is dropped.
    /// </summary>
    private bool _isDialogOpen;

    public MainViewModel ViewModel { get; }

    public MainWindow(MainViewModel viewModel)
    {
        // Assigned before InitializeComponent so that bindings to ViewModel find it set.
        ViewModel = viewModel;
        InitializeComponent();

        // The backdrop is left off where it fails or black-screens (remote sessions, virtual GPUs).
        if (DisplayCapability.CanAttachDesktopAcrylic(out var reason))
        {
            SystemBackdrop = new DesktopAcrylicBackdrop();
        }
        DisplayCapability.WriteStartup("backdrop=" + reason);

        // The file and folder pickers below need this handle to attach to the window.
        ViewModel.WindowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.DiskSpaceInsufficient += OnDiskSpaceInsufficient;
        // New tasks get thumbnails through this event. Tasks queued before this line are handled
        // by the loop below.
        ViewModel.Tasks.CollectionChanged += OnTasksChanged;
        // Tasks of the startup path were queued before the window existed.
        foreach (var task in ViewModel.Tasks)
        {
            LoadThumbnail(task);
        }
    }

    private void OnTasksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals and resets carry no NewItems, so there is nothing to load for them.
        if (e.NewItems is null) return;
        foreach (TaskItem task in e.NewItems)
        {
            LoadThumbnail(task);
        }
    }

    private static void LoadThumbnail(TaskItem task)
    {
        // Only ShrinkJpeg tasks get a thumbnail. Tasks in other modes keep ThumbnailImage unset.
        if (task.Mode != ConversionMode.ShrinkJpeg) return;
        // Decoded at row size rather than at the photo's full size.
        task.ThumbnailImage = new BitmapImage { DecodePixelWidth = 80, UriSource = new Uri(task.SourcePath) };
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.AvailableUpdate) && ViewModel.AvailableUpdate is { } info)
        {
            await ShowDialogAsync(new UpdateDialog(info));
        }
    }

    private async void OnDiskSpaceInsufficient(long availableBytes, long requiredBytes)
    {
        await ShowDialogAsync(new ContentDialog
        {
            Title = "磁盘空间不足",
            Content = new TextBlock
            {
                Text = $"可用空间 {ByteSizeFormatter.Format(availableBytes)}，需要 {ByteSizeFormatter.Format(requiredBytes)}（含 500 MB 余量）。请先清理磁盘后再开始。",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400
            },
            CloseButtonText = "好"
        });
    }

    /// <summary>
    /// Only one ContentDialog may be open at a time, so a second one is dropped.
    /// </summary>
    private async Task ShowDialogAsync(ContentDialog dialog)
    {
        // Until the window content has a XamlRoot, a dialog cannot be shown, so it is dropped
        // silently.
        if (_isDialogOpen || Content?.XamlRoot is null) return;
        _isDialogOpen = true;
        try
        {
            dialog.XamlRoot = Content.XamlRoot;
            await dialog.ShowAsync();
        }
        finally
        {
            // Runs even when ShowAsync throws, so a failed dialog never blocks every later one.
            _isDialogOpen = false;
        }
    }

    private async void OnAddPhotosClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, ViewModel.WindowHandle);
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".jxl");
        var files = await picker.PickMultipleFilesAsync();
        // Cancelling the picker gives an empty list, and nothing is added.
        if (files is { Count: > 0 })
        {
            ViewModel.AddPaths(files.Select(file => file.Path));
        }
    }

    private async void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, ViewModel.WindowHandle);
        // FolderPicker needs at least one filter entry. "*" lets every file type show.
        picker.FileTypeFilter.Add("*");
        var folder = await picker.PickSingleFolderAsync();
        // Null when the picker is cancelled.
        if (folder is not null)
        {
            ViewModel.AddPaths(new[] { folder.Path });
        }
    }

    private async void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        await ShowDialogAsync(new SettingsDialog(ViewModel));
    }

    private async void OnStatsClick(object sender, RoutedEventArgs e)
    {
        await ShowDialogAsync(new StatsDialog(ViewModel));
    }

    private void OnMainButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel.StartOrCancel();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            // Without an accepted operation, the drop is refused.
            e.AcceptedOperation = DataPackageOperation.Copy;
        }
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        // Dropped items with no file-system path have an empty Path and are left out.
        ViewModel.AddPaths(items.Select(item => item.Path).Where(path => !string.IsNullOrEmpty(path)));
    }
}
