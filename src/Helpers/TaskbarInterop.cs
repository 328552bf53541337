using System.Runtime.InteropServices;

namespace GarteDex.Windows.Helpers;

/// <summary>
/// TBPFLAG values of ITaskbarList3::SetProgressState.
/// </summary>
public enum TaskbarProgressBarStatus
{
    NoProgress = 0,
    Indeterminate = 0x1,
    Normal = 0x2,
    Error = 0x4,
    Paused = 0x8,
}

/// <summary>
/// The shell's taskbar list. COM calls through the vtable by position, so the methods follow the
/// native order of ITaskbarList, ITaskbarList2 and ITaskbarList3 up to SetProgressState; the ones
/// after it are never called and are left out.
/// </summary>
[ComImport]
[Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITaskbarList3
{
    // ITaskbarList
    [PreserveSig] int HrInit();
    [PreserveSig] int AddTab(IntPtr hwnd);
    [PreserveSig] int DeleteTab(IntPtr hwnd);
    [PreserveSig] int ActivateTab(IntPtr hwnd);
    [PreserveSig] int SetActiveAlt(IntPtr hwnd);

    // ITaskbarList2
    [PreserveSig] int MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

    // ITaskbarList3
    [PreserveSig] int SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
    [PreserveSig] int SetProgressState(IntPtr hwnd, TaskbarProgressBarStatus tbpFlags);
}

/// <summary>
/// CLSID_TaskbarList, the COM class that implements ITaskbarList3.
/// </summary>
[ComImport]
[Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
[ClassInterface(ClassInterfaceType.None)]
internal class TaskbarInstance
{
}
