/*
 * Estimates whether the disk holding a target path has room before compression starts.
 * ValidateCapacity sums the original sizes of pending or failed tasks, adds a 500 MB margin and
 * compares the total with the free space GetAvailableDiskSpace reports for the path's drive root.
 * A blank path means the base directory. If free space cannot be read, it counts as unlimited and
 * the check passes.
 */
using System.IO;
using GarteDex.Windows.Models;
using GarteDex.Windows.Native;

namespace GarteDex.Windows.Services;

/// <summary>
/// 压缩前磁盘空间守卫。
/// </summary>
public static class DiskSpaceGuard
{
    /// <summary>
    /// 获取指定路径所在磁盘的可用空间（字节）。
    /// 传空路径时取基础目录所在磁盘。
    /// </summary>
    public static long GetAvailableDiskSpace(string? path)
    {
        try
        {
            var targetPath = string.IsNullOrWhiteSpace(path)
                ? AppDomain.CurrentDomain.BaseDirectory
                : path;
            var root = Path.GetPathRoot(Path.GetFullPath(targetPath));
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                    return drive.AvailableFreeSpace;
            }
        }
        catch
        {
            // 查询失败时返回最大值，不阻塞压缩
        }
        return long.MaxValue;
    }

    /// <summary>
    /// 在压缩开始前验证磁盘空间是否足够。
    /// 口径：可用空间 ≥ (所有待处理原文件总和 + 500 MB 安全余量)。
    /// </summary>
    /// <returns>
    /// (isOk, availableBytes, requiredBytes)
    ///   isOk         = 是否足够执行任务
    ///   availableBytes = 当前可用磁盘空间（字节）
    ///   requiredBytes  = 估算所需总空间（原文件总 + 500 MB 余量）
    /// </returns>
    public static (bool isOk, long availableBytes, long requiredBytes) ValidateCapacity(
        IEnumerable<TaskItem> tasks,
        string? targetPath = "")
    {
        const long safetyMarginBytes = 500L * 1024 * 1024; // 500 MB 安全余量

        // Example: tasks of 100 MB and 300 MB give required = 400 MB + 500 MB = 900 MB.
        var pending = tasks
            .Where(t => t.Status == QTTaskStatus.Pending || t.Status == QTTaskStatus.Failed)
            .ToList();

        var available = GetAvailableDiskSpace(targetPath);
        // With nothing to process the check passes and requires zero bytes.
        if (pending.Count == 0)
        {
            // 无待处理任务时不需要验证
            return (true, available, 0);
        }

        var totalOriginal = pending.Sum(t => t.OriginalSize);
        var required = totalOriginal + safetyMarginBytes;

        return (available >= required, available, required);
    }
}
