namespace GarteDex.Windows.Services;

/// <summary>
/// Outcome of ContextMenuInstaller.InstallAsync: whether the classic verbs and the Windows 11
/// sparse package were registered, and the text to show when something failed.
/// </summary>
public sealed record ContextMenuInstallResult(bool ClassicOk, bool SparseOk, string? Error = null);
