/*
 * Implements the shell verb callbacks shared by both commands. Title and icon are returned as COM
 * task-allocated strings, and the verb is always reported as enabled with default flags. Invoke
 * turns the shell selection into file paths and starts another copy of the executable, passing the
 * mode argument followed by those paths. Tooltip and submenu are declined with E_NOTIMPL.
 */
using System;

namespace GarteDex.Windows.ExplorerCommand;

/// <summary>
/// IExplorerCommand object backing each context-menu verb. Explorer reads GetTitle + GetIcon
/// when building the menu, then calls Invoke with the selected files as a shell-item array.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
public abstract class ExplorerCommandBase : IExplorerCommand
{
    protected abstract string Title { get; }
    protected abstract string ModeArg { get; }
    protected abstract Guid CanonicalName { get; }

    public int GetTitle(nint psiItemArray, out nint ppszName)
    {
        ppszName = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(Title);
        return HResults.S_OK;
    }

    public int GetIcon(nint psiItemArray, out nint ppszIcon)
    {
        ppszIcon = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(ExePath);
        return HResults.S_OK;
    }

    public int GetToolTip(nint psiItemArray, out nint ppszInfotip)
    {
        ppszInfotip = nint.Zero;
        // No tooltip is offered.
        return HResults.E_NOTIMPL;
    }

    public int GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = CanonicalName;
        return HResults.S_OK;
    }

    public int GetState(nint psiItemArray, bool fOkToBeSlow, out uint pCmdState)
    {
        // Zero is ECS_ENABLED, so the verb is enabled for every selection without inspecting file
        // types.
        pCmdState = 0u;
        return HResults.S_OK;
    }

    public int Invoke(nint psiItemArray, nint pbc)
    {
        try
        {
            var paths = ShellItems.GetFilePaths(psiItemArray);
            // A selection with no file-system paths starts nothing and still reports success.
            if (paths.Count == 0)
            {
                return HResults.S_OK;
            }

            // With UseShellExecute false, ArgumentList is honored, so each path is passed as its
            // own argument, quoted as needed, and spaces in names survive.
            var info = new System.Diagnostics.ProcessStartInfo(ExePath)
            {
                UseShellExecute = false
            };
            info.ArgumentList.Add(ModeArg);
            foreach (var path in paths)
            {
                info.ArgumentList.Add(path);
            }

            System.Diagnostics.Process.Start(info)?.Dispose();
            return HResults.S_OK;
        }
        catch
        {
            // The selection cannot be read or the process cannot start.
            return HResults.E_FAIL;
        }
    }

    public int GetFlags(out uint pFlags)
    {
        pFlags = 0;
        return HResults.S_OK;
    }

    public int EnumSubCommands(out nint ppEnum)
    {
        ppEnum = nint.Zero;
        // A flat verb with no submenu.
        return HResults.E_NOTIMPL;
    }

    private static string ExePath
    {
        get
        {
            // When running as the COM server, this is the current executable; the base-directory
            // fallback covers a null ProcessPath or a path missing on disk.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                return path;
            }

            return System.IO.Path.Combine(AppContext.BaseDirectory, "GarteDex.Windows.exe");
        }
    }
}
