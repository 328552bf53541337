using System.IO;

namespace GarteDex.Windows.Services;

/// <summary>
/// Appends timestamped lines to error.log in the GarteDex folder under LocalApplicationData. App
/// calls it from its crash hooks, so nothing here ever throws.
/// </summary>
public static class ErrorLogService
{
    private static readonly object Gate = new();

    public static string LogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteDex", "error.log");

    public static void WriteException(string source, Exception? exception)
    {
        Append($"{source}: {exception?.ToString() ?? "<no exception object>"}");
    }

    /// <summary>
    /// One line per stage of a view model's life; the same hash ties the lines of one instance.
    /// </summary>
    public static void LogMainViewModelLifecycle(string stage, int hash, string detail)
    {
        Append($"MainViewModel {stage} hash={hash} {detail}");
    }

    private static void Append(string message)
    {
        try
        {
            var path = LogFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            lock (Gate)
            {
                File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
