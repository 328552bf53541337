/*
 * Declares the two Explorer context-menu verbs as COM-visible classes that differ only in the
 * title, mode argument and canonical ID they give ExplorerCommandBase. Each Guid attribute repeats
 * the matching CommandIds value, so the class ID COM activates matches the canonical name reported
 * to Explorer.
 */
using System;

namespace GarteDex.Windows.ExplorerCommand;

/// <summary>
/// These values are registered as class IDs in ExplorerCommandServer.Run and returned from
/// GetCanonicalName, so each must stay equal to the Guid attribute on its command class.
/// </summary>
internal static class CommandIds
{
    public static readonly Guid Compress = new("a7e3d841-6c2f-4b91-9e04-2d8a7c1b5e10");
    public static readonly Guid Restore = new("a7e3d841-6c2f-4b91-9e04-2d8a7c1b5e11");
}

/// <summary>
/// "用轻图瘦身" — Explorer context-menu verb. GarteDex.Windows.exe is hosted as a local COM server
/// via -Embedding.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.Guid("a7e3d841-6c2f-4b91-9e04-2d8a7c1b5e10")]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
public sealed class CompressCommand : ExplorerCommandBase
{
    protected override string Title => "用轻图瘦身";
    protected override string ModeArg => "--compress";
    protected override Guid CanonicalName => CommandIds.Compress;
}

[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.Guid("a7e3d841-6c2f-4b91-9e04-2d8a7c1b5e11")]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
public sealed class RestoreCommand : ExplorerCommandBase
{
    protected override string Title => "用轻图还原";
    protected override string ModeArg => "--restore";
    protected override Guid CanonicalName => CommandIds.Restore;
}
