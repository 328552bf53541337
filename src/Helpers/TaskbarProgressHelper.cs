using System;

namespace GarteDex.Windows.Helpers;

/// <summary>
/// Controls the taskbar progress bar for a window using ITaskbarList3 COM interface.
/// </summary>
public static class TaskbarProgressHelper
{
    private static ITaskbarList3? _taskbarList;
    private static readonly object _lock = new();
    private static bool _initialized;

    /// <summary>
    /// Initializes the taskbar list. Called lazily on first use.
    /// </summary>
    private static void EnsureInitialized()
    {
        // Double-checked lock: the fast path avoids locking, the second check stops two threads
        // creating the COM object twice.
        if (_initialized) return;
        lock (_lock)
        {
            if (_initialized) return;
            try
            {
                _taskbarList = (ITaskbarList3)new TaskbarInstance();
                _taskbarList.HrInit();
            }
            catch
            {
                // If creation or HrInit fails, progress calls become no-ops for the rest of the
                // process; initialization is not retried.
                _taskbarList = null;
            }
            _initialized = true;
        }
    }

    /// <summary>
    /// Sets the taskbar progress value.
    /// </summary>
    public static void SetProgress(IntPtr hwnd, ulong completed, ulong total)
    {
        if (hwnd == IntPtr.Zero) return;
        EnsureInitialized();
        try
        {
            if (_taskbarList != null)
            {
                // A zero total would be a meaningless ratio, so the bar is cleared instead.
                if (total > 0)
                {
                    _taskbarList.SetProgressState(hwnd, TaskbarProgressBarStatus.Normal);
                    // The state is set before the value so a bar left in Error or Paused returns
                    // to Normal.
                    _taskbarList.SetProgressValue(hwnd, completed, total);
                }
                else
                {
                    _taskbarList.SetProgressState(hwnd, TaskbarProgressBarStatus.NoProgress);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Sets the progress state (Normal, Error, Warning, Pause, NoProgress).
    /// </summary>
    public static void SetState(IntPtr hwnd, TaskbarProgressBarStatus state)
    {
        if (hwnd == IntPtr.Zero) return;
        EnsureInitialized();
        try { _taskbarList?.SetProgressState(hwnd, state); } catch { }
    }

    /// <summary>
    /// Resets the taskbar progress bar.
    /// </summary>
    public static void Reset(IntPtr hwnd)
    {
        SetState(hwnd, TaskbarProgressBarStatus.NoProgress);
    }
}
