/*
 * Process entry point that picks one of three paths. An Explorer command server request runs on
 * its own and returns its exit code. Otherwise the process must win the single-instance check, set
 * up COM wrappers and find a Direct3D composition device before starting WinUI. Any exception is
 * appended to a crash log and rethrown.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using GarteDex.Windows.ExplorerCommand;
using GarteDex.Windows.Helpers;
using GarteDex.Windows.Services;
using WinRT;

namespace GarteDex.Windows;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Checked first, so this mode never reaches the single-instance check or display
            // setup.
            if (ExplorerCommandServer.IsRequested(args))
            {
                Environment.ExitCode = ExplorerCommandServer.Run();
                return;
            }

            if (!SingleInstanceManager.TryAcquireSingleInstance(args, out var singleInstance))
            {
                return;
            }

            // Application.Start blocks until the app exits, so the single-instance handle is held
            // for the app's whole lifetime.
            using (singleInstance)
            {
                ComWrappersSupport.InitializeComWrappers();
                DisplayCapability.WriteStartup(DisplayCapability.DescribeEnvironment());
                // Without a usable device the user sees an error and the process exits before
                // WinUI starts.
                if (!DisplayCapability.ProbeCompositionDevice(out var d3dAdapter))
                {
                    DisplayCapability.WriteStartup("d3d=none");
                    DisplayCapability.ShowError(
                        "轻图无法在这台电脑上启动：没有可用的 Direct3D 11 显示设备。\n\n" +
                        "虚拟机需要打开 3D 加速，并安装对应的显卡驱动（VMware Tools、VirtualBox Guest Additions 或 Hyper-V 视频驱动），然后重新启动虚拟机。");
                    return;
                }

                DisplayCapability.WriteStartup("d3d=" + d3dAdapter);
                Application.Start(callbackParams =>
                {
                    // Installing the dispatcher context on the UI thread makes awaits in App and
                    // its view models resume on that thread.
                    var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                    SynchronizationContext.SetSynchronizationContext(context);
                    _ = new App();
                });
            }
        }
        catch (Exception ex)
        {
            var crashLog = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarteDex",
                "crash.log");
            // The nested catch keeps a failed crash-log write from hiding the original exception.
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(crashLog)!);
                System.IO.File.AppendAllText(crashLog, $"[{DateTime.Now:o}] FATAL in Program.Main:\n{ex}\n\n");
            }
            catch { }
            // Rethrowing keeps the original stack trace.
            throw;
        }
    }
}
