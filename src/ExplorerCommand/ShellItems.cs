/*
 * Converts the shell-item array that Explorer passes to Invoke into file-system paths. It wraps
 * the raw pointer as an IShellItemArray and asks each item for its path. Items that cannot be read
 * or have no file-system path are skipped, so the result may be shorter than the selection or
 * empty.
 */
using System;
using System.Collections.Generic;

namespace GarteDex.Windows.ExplorerCommand;

internal static class ShellItems
{
    public static List<string> GetFilePaths(nint psiItemArray)
    {
        var paths = new List<string>();
        if (psiItemArray == nint.Zero)
        {
            return paths;
        }

        var items = (IShellItemArray)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(
            psiItemArray,
            typeof(IShellItemArray));

        if (items.GetCount(out var count) != 0)
        {
            return paths;
        }

        for (uint index = 0; index < count; index++)
        {
            if (items.GetItemAt(index, out var item) != 0 || item is null)
            {
                continue;
            }

            if (item.GetDisplayName(0x80058000u /* SIGDN_FILESYSPATH */, out var pszPath) == 0 && pszPath != nint.Zero)
            {
                var path = System.Runtime.InteropServices.Marshal.PtrToStringUni(pszPath);
                // The string was allocated by the shell, so it is copied into managed memory
                // before the native buffer is freed.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pszPath);
                if (!string.IsNullOrEmpty(path))
                {
                    paths.Add(path);
                }
            }

            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
        }

        return paths;
    }
}
