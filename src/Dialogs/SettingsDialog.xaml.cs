/*
 * Shows and edits the settings held by MainViewModel: delete strategy, concurrency, compression
 * effort and the context-menu entry. The constructor fills the controls from the current settings
 * while _isInitializing is true, so the change handlers ignore those setup assignments. After
 * that, each handler writes its new value into Settings and calls SaveSettings at once. The
 * context-menu status, badge and button label are re-read from ContextMenuInstaller after every
 * install or uninstall attempt.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GarteDex.Windows.Models;
using GarteDex.Windows.Services;
using GarteDex.Windows.ViewModels;

namespace GarteDex.Windows.Dialogs;

public sealed partial class SettingsDialog : ContentDialog
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Setting SelectedIndex and slider values in the constructor raises the change events, and
    /// this flag stops those handlers from saving during setup.
    /// </summary>
    private bool _isInitializing = true;

    public SettingsDialog(MainViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;

        UpdateContextMenuUi();

        // 加载当前删除策略
        // The items follow the enum's order, so an index is a strategy.
        foreach (var strategy in Enum.GetValues<DeleteStrategy>())
        {
            DeleteStrategyComboBox.Items.Add(strategy.GetTitle());
        }
        DeleteStrategyComboBox.SelectedIndex = (int)_viewModel.Settings.DeleteStrategy;
        UpdateDeleteStrategyDesc(_viewModel.Settings.DeleteStrategy);

        // 加载 CPU 信息与并发度滑块
        HardwareSummaryText.Text = $"已感知 {_viewModel.HardwareInfo.SummaryText}";
        // Keeps the range valid even if the core count is reported as zero.
        ConcurrencySlider.Maximum = Math.Max(1, _viewModel.HardwareInfo.TotalCores);
        // A saved value above the core count is only shown clamped: on an 8-core machine, a saved
        // 16 displays as 8, but Settings keeps 16 until the user moves the slider.
        ConcurrencySlider.Value = Math.Clamp(_viewModel.Settings.Concurrency, 1, ConcurrencySlider.Maximum);
        ConcurrencyValueText.Text = $"{ConcurrencySlider.Value} 核";

        // 压缩强度
        EffortSlider.Value = Math.Clamp(_viewModel.Settings.CompressionEffort, 1, 9);
        EffortValueText.Text = $"{EffortSlider.Value}";

        _isInitializing = false;
    }

    private void UpdateContextMenuUi()
    {
        var installed = ContextMenuInstaller.IsSparseInstalled();
        ContextMenuStatusText.Text = ContextMenuInstaller.StatusText;
        ContextMenuStatusBadge.Background = installed
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorTertiaryBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ControlFillColorDefaultBrush"];
        // The label comes from CanUninstall, the same property the click handler uses to choose an
        // action, so the label and the action agree.
        ContextMenuActionButton.Content = ContextMenuInstaller.CanUninstall ? "卸载右键菜单" : "安装至右键";
    }

    private async void OnContextMenuActionClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second click from starting another install while one is
        // pending; the finally block re-enables it and refreshes the status even if the call
        // throws.
        ContextMenuActionButton.IsEnabled = false;
        try
        {
            if (ContextMenuInstaller.CanUninstall)
            {
                await ContextMenuInstaller.UninstallAsync();
            }
            else
            {
                var result = await ContextMenuInstaller.InstallAsync();
                // The fallback notice appears only on Windows 11 when sparse registration failed,
                // and it shows result.Error or the default text.
                if (!result.SparseOk && ContextMenuInstaller.IsWindows11)
                {
                    var fallbackDialog = new ContentDialog
                    {
                        Title = "未能写入第一层菜单",
                        Content = new TextBlock
                        {
                            Text = result.Error ?? "稀疏包注册失败。当前只会在「显示更多选项」中出现。",
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 400
                        },
                        CloseButtonText = "好",
                        XamlRoot = XamlRoot
                    };
                    await fallbackDialog.ShowAsync();
                }
            }
        }
        finally
        {
            ContextMenuActionButton.IsEnabled = true;
            UpdateContextMenuUi();
        }
    }

    private void OnDeleteStrategyComboBoxChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        // The cast depends on the enum values running 0, 1, 2 in declaration order, as the
        // constructor's fill order assumes.
        var strategy = (DeleteStrategy)DeleteStrategyComboBox.SelectedIndex;
        _viewModel.Settings.DeleteStrategy = strategy;
        UpdateDeleteStrategyDesc(strategy);
        _viewModel.SaveSettings();
    }

    private void UpdateDeleteStrategyDesc(DeleteStrategy strategy)
    {
        DeleteStrategyDescText.Text = strategy.GetDescription();
    }

    private void OnConcurrencySliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isInitializing) return;
        // NewValue is a double, so the cast truncates it.
        int val = (int)e.NewValue;
        ConcurrencyValueText.Text = $"{val} 核";
        _viewModel.Settings.Concurrency = val;
        // Every value change saves, so dragging the slider writes the settings once per step.
        _viewModel.SaveSettings();
    }

    private void OnEffortSliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isInitializing) return;
        int val = (int)e.NewValue;
        EffortValueText.Text = $"{val}";
        _viewModel.Settings.CompressionEffort = val;
        _viewModel.SaveSettings();
    }
}
