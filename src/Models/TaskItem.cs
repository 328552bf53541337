/*
 * Holds one conversion job for a list view: fixed inputs set at creation, mutable progress fields,
 * and text, brushes and visibilities computed from them. Setters raise PropertyChanged only when
 * the value actually changes. The Status and CompressedSize setters also raise it for every
 * computed property that reads them, so bound views refresh. The three badge flags are arranged so
 * that exactly one is true at any time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GarteDex.Windows.Helpers;
using GarteDex.Windows.Native;

namespace GarteDex.Windows.Models;

public class TaskItem : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance gets a fresh identifier unless one is supplied in the initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string SourcePath { get; init; } = string.Empty;

    public string? DestinationPath { get; set; }
    public ConversionMode Mode { get; init; }
    public long OriginalSize { get; init; }

    public string FileName => Path.GetFileName(SourcePath);
    /// <summary>
    /// Falls back to empty when Path.GetDirectoryName returns null, as it does for a root path.
    /// </summary>
    public string DirectoryPath => Path.GetDirectoryName(SourcePath) ?? string.Empty;

    private QTTaskStatus _status;
    public QTTaskStatus Status
    {
        get => _status;
        set
        {
            // Any new computed property that reads Status must be added to this list, or bindings
            // to it will show stale values.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusForeground));
                OnPropertyChanged(nameof(IsProcessing));
                OnPropertyChanged(nameof(IsVerifying));
                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(IsFailed));
                OnPropertyChanged(nameof(CompressedSizeText));
                OnPropertyChanged(nameof(SavingsRatioText));
                OnPropertyChanged(nameof(ShowSavingsBadge));
                OnPropertyChanged(nameof(ShowRestoreBadge));
                OnPropertyChanged(nameof(ShowPendingDash));
                OnPropertyChanged(nameof(SavingsBadgeVisibility));
                OnPropertyChanged(nameof(RestoreBadgeVisibility));
                OnPropertyChanged(nameof(PendingDashVisibility));
            }
        }
    }

    private long? _compressedSize;
    public long? CompressedSize
    {
        get => _compressedSize;
        set
        {
            // SavedBytes and SavingsRatio are raised here but not in the Status setter, because
            // they read only the sizes.
            if (_compressedSize != value)
            {
                _compressedSize = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CompressedSizeText));
                OnPropertyChanged(nameof(SavedBytes));
                OnPropertyChanged(nameof(SavingsRatio));
                OnPropertyChanged(nameof(SavingsRatioText));
                OnPropertyChanged(nameof(ShowSavingsBadge));
                OnPropertyChanged(nameof(ShowRestoreBadge));
                OnPropertyChanged(nameof(ShowPendingDash));
                OnPropertyChanged(nameof(SavingsBadgeVisibility));
                OnPropertyChanged(nameof(RestoreBadgeVisibility));
                OnPropertyChanged(nameof(PendingDashVisibility));
            }
        }
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }
    }

    private TimeSpan? _duration;
    public TimeSpan? Duration
    {
        get => _duration;
        set
        {
            if (_duration != value)
            {
                _duration = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isVerified;
    public bool IsVerified
    {
        get => _isVerified;
        set
        {
            if (_isVerified != value)
            {
                _isVerified = value;
                OnPropertyChanged();
            }
        }
    }

    private BitmapImage? _thumbnailImage;
    public BitmapImage? ThumbnailImage
    {
        get => _thumbnailImage;
        set
        {
            if (_thumbnailImage != value)
            {
                _thumbnailImage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Zero while the compressed size is unknown or not smaller than the original. For example,
    /// 1,000,000 bytes compressed to 800,000 saves 200,000.
    /// </summary>
    public long SavedBytes => CompressedSize.HasValue && OriginalSize > CompressedSize.Value 
        ? OriginalSize - CompressedSize.Value 
        : 0;

    /// <summary>
    /// Percentage of the original that was removed, floored at 0 when the output grew. A zero
    /// original returns 0 instead of dividing by zero. With the numbers above the ratio is 20.0.
    /// </summary>
    public double SavingsRatio => CompressedSize.HasValue && OriginalSize > 0 
        ? Math.Max(0, (double)(OriginalSize - CompressedSize.Value) / OriginalSize * 100) 
        : 0;

    public string OriginalSizeText => ByteSizeFormatter.Format(OriginalSize);

    /// <summary>
    /// A size reported before completion still shows as a dash until Status reaches Completed.
    /// </summary>
    public string CompressedSizeText => CompressedSize.HasValue && Status == QTTaskStatus.Completed 
        ? ByteSizeFormatter.Format(CompressedSize.Value) 
        : "-";

    public string SavingsRatioText
    {
        get
        {
            if (Status != QTTaskStatus.Completed) return "-";
            // Shrinking shows the saving with a leading minus sign, e.g. −20.0%, or a dash when
            // nothing was saved. Any other mode reports a lossless restore once completed.
            if (Mode == ConversionMode.ShrinkJpeg)
            {
                return SavedBytes > 0 ? $"−{SavingsRatio:F1}%" : "-";
            }
            return "100% 无损还原";
        }
    }

    public bool ShowSavingsBadge => Status == QTTaskStatus.Completed && Mode == ConversionMode.ShrinkJpeg && SavedBytes > 0;
    public bool ShowRestoreBadge => Status == QTTaskStatus.Completed && Mode == ConversionMode.JxlToJpeg;
    /// <summary>
    /// True when neither badge applies, for example before completion or after a shrink that saved
    /// nothing.
    /// </summary>
    public bool ShowPendingDash => !ShowSavingsBadge && !ShowRestoreBadge;

    public Visibility SavingsBadgeVisibility => ShowSavingsBadge ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestoreBadgeVisibility => ShowRestoreBadge ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PendingDashVisibility => ShowPendingDash ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Status values not listed fall back to the same ready text as Pending.
    /// </summary>
    public string StatusText => Status switch
    {
        QTTaskStatus.Pending => "就绪",
        QTTaskStatus.Processing => Mode == ConversionMode.ShrinkJpeg ? "正在瘦身…" : "正在还原…",
        QTTaskStatus.Verifying => "正在校验…",
        QTTaskStatus.Completed => "已完成",
        QTTaskStatus.Failed => "未能完成",
        QTTaskStatus.Skipped => "已跳过",
        _ => "就绪"
    };

    /// <summary>
    /// Static, so every item shares one brush per status. The secondary grey is partly transparent,
    /// with alpha 200.
    /// </summary>
    private static readonly SolidColorBrush CompletedGreenBrush = new(ColorHelper.FromArgb(255, 16, 185, 129));
    private static readonly SolidColorBrush FailedRedBrush = new(ColorHelper.FromArgb(255, 239, 68, 68));
    private static readonly SolidColorBrush ProcessingBrush = new(ColorHelper.FromArgb(255, 0, 120, 212));
    private static readonly SolidColorBrush SecondaryBrush = new(ColorHelper.FromArgb(200, 120, 120, 128));

    public Brush StatusForeground => Status switch
    {
        QTTaskStatus.Completed => CompletedGreenBrush,
        QTTaskStatus.Failed => FailedRedBrush,
        QTTaskStatus.Processing or QTTaskStatus.Verifying => ProcessingBrush,
        _ => SecondaryBrush
    };

    /// <summary>
    /// Verifying counts as processing, so an indicator bound here stays visible through
    /// verification.
    /// </summary>
    public bool IsProcessing => Status == QTTaskStatus.Processing || Status == QTTaskStatus.Verifying;
    public bool IsVerifying => Status == QTTaskStatus.Verifying;
    public bool IsCompleted => Status == QTTaskStatus.Completed;
    public bool IsFailed => Status == QTTaskStatus.Failed;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When called with no argument, CallerMemberName supplies the calling property's name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
