/*
 * Loads the sparse package's AppxManifest.xml copied beside the tests and checks it against the
 * code that relies on it. The identity must match ContextMenuInstaller's private name and
 * publisher constants, and the COM exe server must start GarteDex.Windows.exe with -Embedding and
 * declare exactly the Compress and Restore class ids. Explorer verbs must send directories, .jpg,
 * .jpeg and .png to Compress and .jxl to Restore.
 */
using System.Reflection;
using System.Xml.Linq;
using GarteDex.Windows.ExplorerCommand;
using GarteDex.Windows.Services;
using Xunit;

namespace GarteDex.Tests;

public class SparseManifestTests
{
    private static readonly XNamespace Foundation = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
    private static readonly XNamespace Desktop5 = "http://schemas.microsoft.com/appx/manifest/desktop/windows10/5";
    private static readonly XNamespace Com = "http://schemas.microsoft.com/appx/manifest/com/windows10";

    /// <summary>
    /// Reads a private const through reflection, so renaming the constant fails this test with a
    /// null reference.
    /// </summary>
    private static string InstallerConstant(string name) => (string)typeof(ContextMenuInstaller)
        .GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    [Fact]
    public void Manifest_NamesTheCommandClsids_AndTheIdentityTheInstallerLooksFor()
    {
        var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "explorer-sparse", "AppxManifest.xml"));

        var identity = manifest.Root!.Element(Foundation + "Identity")!;
        Assert.Equal(InstallerConstant("SparsePackageName"), (string?)identity.Attribute("Name"));
        Assert.Equal(InstallerConstant("SparsePublisher"), (string?)identity.Attribute("Publisher"));

        var server = manifest.Descendants(Com + "ExeServer").Single();
        Assert.Equal(("GarteDex.Windows.exe", "-Embedding"),
            ((string?)server.Attribute("Executable"), (string?)server.Attribute("Arguments")));
        // Order() sorts the declared Guids, so the expected array must list the two ids in sorted
        // order, while the manifest's own order does not matter.
        Assert.Equal(new[] { CommandIds.Compress, CommandIds.Restore },
            server.Elements(Com + "Class").Select(c => Guid.Parse((string)c.Attribute("Id")!)).Order());

        var verbs = manifest.Descendants(Desktop5 + "Verb")
            .Select(v => ((string)v.Parent!.Attribute("Type")!, Guid.Parse((string)v.Attribute("Clsid")!)))
            .ToHashSet();
        Assert.Equal(new HashSet<(string, Guid)>
        {
            ("Directory", CommandIds.Compress), (".jpg", CommandIds.Compress), (".jpeg", CommandIds.Compress),
            (".png", CommandIds.Compress), (".jxl", CommandIds.Restore),
        }, verbs);
    }
}
