using System.IO;

namespace GarteDex.Windows.Infrastructure;

/// <summary>
/// The file or folder the app was started with, and the flags on its command line that are no
/// path.
/// </summary>
public static class LaunchPath
{
    /// <summary>
    /// Starts the app without a path to open.
    /// </summary>
    public const string DaemonArg = "--daemon";

    /// <summary>
    /// The Explorer verbs start the app as "--compress paths" or "--restore paths"; the file type
    /// decides the mode, so the flags are only skipped.
    /// </summary>
    public static readonly string[] ModeArgs = { "--compress", "--restore" };

    /// <summary>
    /// Null when no existing path was given.
    /// </summary>
    public static string? StartupPath { get; set; }

    /// <summary>
    /// The launch log, beside crash.log and contextmenu.log.
    /// </summary>
    public static string LogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteDex", "launch.log");

    /// <summary>
    /// The full path of an existing file or folder, after trimming blanks and surrounding quotes;
    /// null for null, blank, malformed or missing paths.
    /// </summary>
    public static string? NormalizeFromArguments(string? arg)
    {
        var trimmed = arg?.Trim().Trim('"').Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        try
        {
            var full = Path.GetFullPath(trimmed);
            return File.Exists(full) || Directory.Exists(full) ? full : null;
        }
        catch (Exception)
        {
            // Characters a path cannot hold, or a path too long for the system.
            return null;
        }
    }
}
