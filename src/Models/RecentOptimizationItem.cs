/*
 * Describes one converted file for display. Savings values and text are derived from the two sizes
 * on each read. Only ThumbnailImage raises change notifications, so the other values are expected
 * to be set before binding.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Media.Imaging;
using GarteDex.Windows.Helpers;

namespace GarteDex.Windows.Models;

public class RecentOptimizationItem : INotifyPropertyChanged
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long CompressedSize { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// Clamped at zero, so a file that grew reports no savings rather than a negative number.
    /// </summary>
    public long SavedBytes => Math.Max(0, OriginalSize - CompressedSize);
    /// <summary>
    /// A percentage, for example 4,000,000 to 3,000,000 bytes gives 25.0. It is 0 when the original
    /// size is zero, which avoids a division by zero.
    /// </summary>
    public double SavingsRatio => OriginalSize > 0 ? ((double)SavedBytes / OriginalSize) * 100.0 : 0.0;

    public string FormattedOriginalSize => ByteSizeFormatter.Format(OriginalSize);
    public string FormattedCompressedSize => ByteSizeFormatter.Format(CompressedSize);
    public string FormattedSavedBytes => ByteSizeFormatter.Format(SavedBytes);
    /// <summary>
    /// Shows a plain "0%" without a minus sign when nothing was saved.
    /// </summary>
    public string FormattedSavingsRatio => SavedBytes > 0 ? $"−{SavingsRatio:F1}%" : "0%";
    
    public string SizeTransitionText => $"{FormattedOriginalSize} → {FormattedCompressedSize}";
    public string SavingsBadgeText => $"−{FormattedSavedBytes} ({SavingsRatio:F0}%)";

    private BitmapImage? _thumbnailImage;
    public BitmapImage? ThumbnailImage
    {
        get => _thumbnailImage;
        set
        {
            // Notifies only when the reference changes, so a thumbnail can be assigned after the
            // item is already bound.
            if (_thumbnailImage != value)
            {
                _thumbnailImage = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
