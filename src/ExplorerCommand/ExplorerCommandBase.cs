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
        return 0;
    }

    public int GetIcon(nint psiItemArray, out nint ppszIcon)
    {
        // Uses the executable's own path so the shell shows its default icon.
        ppszIcon = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(ExePath);
        return 0;
    }

    public int GetToolTip(nint psiItemArray, out nint ppszInfotip)
    {
        ppszInfotip = nint.Zero;
        // E_NOTIMPL: no tooltip is offered.
        return unchecked((int)0x80004001);
    }

    public int GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = CanonicalName;
        return 0;
    }

    public int GetState(nint psiItemArray, bool fOkToBeSlow, out uint pCmdState)
    {
        // ECS_ENABLED (0): the verb is always shown and enabled, whatever is selected.
        pCmdState = 0u;
        return 0;
    }

    public int Invoke(nint psiItemArray, nint pbc)
    {
        try
        {
            var paths = ShellItems.GetFilePaths(psiItemArray);
            if (paths.Count == 0)
            {
                return 0;
            }

            // Starts a new instance rather than doing the work inside the COM server; ArgumentList
            // quotes each path, so spaces are safe.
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
            return 0;
        }
        catch
        {
            // E_FAIL when the selection cannot be read or the process cannot start.
            return unchecked((int)0x80004005);
        }
    }

    public int GetFlags(out uint pFlags)
    {
        pFlags = 0;
        return 0;
    }

    public int EnumSubCommands(out nint ppEnum)
    {
        ppEnum = nint.Zero;
        // E_NOTIMPL: a flat verb with no submenu.
        return unchecked((int)0x80004001);
    }

    private static string ExePath
    {
        get
        {
            // Inside the COM server this is the same executable; the base-directory fallback
            // covers a missing or unreadable process path.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                return path;
            }

            return System.IO.Path.Combine(AppContext.BaseDirectory, "GarteDex.Windows.exe");
        }
    }
}
