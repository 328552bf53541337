/*
 * Fills the statistics dialog from MainViewModel's lifetime totals. When any bytes were saved, it
 * shows the estimated photo count and a 280-wide bar; otherwise it shows a fixed tagline and a
 * 50-wide bar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GarteDex.Windows.ViewModels;

namespace GarteDex.Windows.Dialogs;

public sealed partial class StatsDialog : ContentDialog
{
    public StatsDialog(MainViewModel viewModel)
    {
        InitializeComponent();

        NumberText.Text = viewModel.LifetimeSavedBytesNumber;
        UnitText.Text = viewModel.LifetimeSavedBytesUnit;
        ProcessedCountText.Text = $"{viewModel.LifetimeProcessedCount} 张";

        if (viewModel.LifetimeSavedBytes > 0)
        {
            EquivalentPhotosText.Text = $"相当于可多容纳约 ~{viewModel.EstimatedSavedPhotosCount} 张原始照片";
            ProgressBarFill.Width = 280;
        }
        else
        {
            EquivalentPhotosText.Text = "释放储存空间 · 原始画质完好保证";
            ProgressBarFill.Width = 50;
        }
    }
}
