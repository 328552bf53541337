/*
 * WinUI application object: the constructor works out the startup path from the command line,
 * writes it to the launch log and routes unhandled, AppDomain and unobserved-task exceptions to
 * ErrorLogService before any window exists. OnLaunched then builds the view model and main window,
 * activates the window and starts the shell version update. Lifecycle entries share the view
 * model's hash code so they can be linked to one instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using GarteDex.Windows.Infrastructure;
using GarteDex.Windows.Services;
using GarteDex.Windows.ViewModels;

namespace GarteDex.Windows;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // The first argument that is neither the daemon flag nor a mode flag of the Explorer verbs
        // is taken as the startup path; any later arguments are ignored.
        LaunchPath.StartupPath = LaunchPath.NormalizeFromArguments(
            Environment.GetCommandLineArgs()
                .Skip(1)
                .Where(arg => !string.Equals(arg, LaunchPath.DaemonArg, StringComparison.OrdinalIgnoreCase) &&
                              !LaunchPath.ModeArgs.Contains(arg, StringComparer.OrdinalIgnoreCase))
                .FirstOrDefault());
        if (LaunchPath.StartupPath is not null)
        {
            // Only used for the log entry; the startup path may name either a file or a folder.
            var isDirectory = System.IO.Directory.Exists(LaunchPath.StartupPath);
            // Any failure while writing the launch log is swallowed, so logging can never stop the
            // app from starting.
            try
            {
                var logDirectory = System.IO.Path.GetDirectoryName(LaunchPath.LogFilePath);
                // GetDirectoryName can return null or an empty string, and CreateDirectory would
                // throw on either.
                if (!string.IsNullOrEmpty(logDirectory))
                {
                    System.IO.Directory.CreateDirectory(logDirectory);
                }

                System.IO.File.AppendAllText(
                    LaunchPath.LogFilePath,
                    $"[{DateTimeOffset.Now:O}] launch path from argv: isDirectory={isDirectory}, path={LaunchPath.StartupPath}{Environment.NewLine}");
            }
            catch
            {
            }
        }
        UnhandledException += (_, args) => ErrorLogService.WriteException("WinUI unhandled exception", args.Exception);
        // ExceptionObject is typed as object, so the cast yields null for a non-Exception payload.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            ErrorLogService.WriteException("AppDomain unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
            ErrorLogService.WriteException("TaskScheduler unobserved exception", args.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var viewModel = new MainViewModel();
        // The hash code tags the Constructed, WindowCreated and WindowActivated entries so they
        // can be matched to the same view model.
        ErrorLogService.LogMainViewModelLifecycle(
            "Constructed",
            viewModel.GetHashCode(),
            $"startupPath={LaunchPath.StartupPath ?? "<null>"}");
        var window = new MainWindow(viewModel);
        ErrorLogService.LogMainViewModelLifecycle(
            "WindowCreated",
            viewModel.GetHashCode(),
            $"startupPath={LaunchPath.StartupPath ?? "<null>"}");
        window.Activate();
        ErrorLogService.LogMainViewModelLifecycle(
            "WindowActivated",
            viewModel.GetHashCode(),
            $"startupPath={LaunchPath.StartupPath ?? "<null>"}");
        // Fire-and-forget so launch doesn't wait; a fault left unobserved reaches the
        // TaskScheduler handler registered in the constructor.
        _ = viewModel.PrepareShellVersionUpdateAsync();
    }
}
