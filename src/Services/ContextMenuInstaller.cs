/*
 * Adds and removes this app's Explorer right-click entries for the current user. Install first
 * writes classic shell verbs under HKCU Software\Classes: compress for folders and .jpg/.jpeg/.png
 * files, restore for .jxl files. Each verb runs the executable with --compress or --restore and
 * the clicked path. On Windows 11 builds it then trusts a bundled certificate and adds a sparse
 * package whose external location is the app directory, falling back to registering a loose
 * manifest in developer mode. Uninstall removes both, and status queries treat a packaged process
 * as already installed. Steps are logged to a file under local app data.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using GarteDex.Windows.ExplorerCommand;
using Windows.Management.Deployment;
using WinRT;

namespace GarteDex.Windows.Services;

/// <summary>
/// 安装 / 卸载 右键菜单。
///
///   · 写入经典动词（「显示更多选项」）：--compress / --restore
///   · Windows 11 上额外注册稀疏包菜单
/// </summary>
public static class ContextMenuInstaller
{
    /// <summary>
    /// One subkey name serves the folder verb and the three image-extension verbs, but
    /// IsClassicInstalled probes only the folder one.
    /// </summary>
    private const string CompressKeyName = "GarteDex.Compress";
    private const string RestoreKeyName = "GarteDex.Restore";
    /// <summary>
    /// Name and publisher used to find the sparse package for the current user; they must match the
    /// identity in the bundled package and manifest, or the lookup finds nothing.
    /// </summary>
    private const string SparsePackageName = "GarteDex.ExplorerMenu";
    private const string SparsePublisher = "CN=GarteDex";

    /// <summary>
    /// Lazy cache for IsPackagedApp: null until the first read, then fixed for the rest of the
    /// process.
    /// </summary>
    private static bool? _isPackagedApp;

    private static string ExePath
    {
        get
        {
            // Prefers the running process's path; if that is unavailable or absent on disk, it
            // falls back to the expected executable name in the base directory, which is not
            // checked for existence.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return path;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarteDex.Windows.exe");
        }
    }

    /// <summary>
    /// Below build 22000 only the classic verbs are installed.
    /// </summary>
    public static bool IsWindows11 =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    public static bool IsPackagedApp
    {
        get
        {
            // The first read decides the result and later reads return the cached value.
            if (_isPackagedApp.HasValue)
                return _isPackagedApp.Value;

            try
            {
                var pkg = global::Windows.ApplicationModel.Package.Current;
                // True when the process has a package identity whose name is non-empty and differs
                // from the sparse package's name; any exception while reading the identity counts
                // as false.
                _isPackagedApp = pkg != null &&
                    (string.Equals(pkg.Id?.Name, "syterel.cc.GarteDex", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(pkg.Id?.Name, "fun.taldenor.gartedex", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(pkg.Id?.Name, "GarteDex", StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrEmpty(pkg.Id?.Name) && !pkg.Id.Name.Equals(SparsePackageName, StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                _isPackagedApp = false;
            }
            return _isPackagedApp.Value;
        }
    }

    /// <summary>轻图菜单是否已就绪（打包版视为就绪；否则看稀疏包或经典动词）。</summary>
    public static bool IsInstalled() => IsPackagedApp || IsSparseInstalled() || IsClassicInstalled();

    /// <summary>经典右键动词是否已写入。</summary>
    public static bool IsClassicInstalled()
    {
        try
        {
            // The folder verb's key alone stands for the whole classic set; registry errors count
            // as not installed.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\" + CompressKeyName);
            return key != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>稀疏包菜单是否实际已注册（打包版始终视为就绪）。</summary>
    public static bool IsSparseInstalled()
    {
        // A packaged process reports true without asking the package manager.
        if (IsPackagedApp)
            return true;

        if (!IsWindows11)
            return false;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            return false;
        try
        {
            // An empty user id means the current user; a match on name and publisher in any
            // version counts as installed.
            return new PackageManager()
                .FindPackagesForUser(string.Empty, SparsePackageName, SparsePublisher)
                .Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run in priority order: packaged, then sparse, then classic. A machine with both
    /// sparse and classic entries therefore reports the sparse state.
    /// </summary>
    public static string StatusText
    {
        get
        {
            if (IsPackagedApp)
                return "商店版默认启用";

            if (IsSparseInstalled())
                return "已安装";

            if (IsClassicInstalled())
                return "仅更多选项";

            return "未安装";
        }
    }

    /// <summary>
    /// A packaged process can never uninstall, because IsPackagedApp alone makes it count as
    /// installed.
    /// </summary>
    public static bool CanUninstall => !IsPackagedApp && (IsSparseInstalled() || IsClassicInstalled());

    /// <summary>同步安装（经典动词 + 尽力注册稀疏包）。</summary>
    public static bool Install()
    {
        // Blocks until InstallAsync finishes; the awaits it reaches use ConfigureAwait(false), so
        // their continuations do not need the caller's context. Either layer succeeding counts as
        // success.
        var result = InstallAsync().GetAwaiter().GetResult();
        return result.SparseOk || result.ClassicOk;
    }

    /// <summary>
    /// 安装右键菜单：先写经典动词，再在 Windows 11 上尽力注册稀疏包。
    /// 稀疏包失败时结果中带有错误说明，经典动词仍然可用。
    /// </summary>
    public static async Task<ContextMenuInstallResult> InstallAsync()
    {
        var classicOk = false;
        try
        {
            // Classic verbs are a hard requirement: if writing them throws, sparse registration is
            // not attempted and both flags come back false.
            InstallClassicVerbs();
            classicOk = true;
        }
        catch (Exception ex)
        {
            WriteLog("classic install failed: " + ex);
            return new ContextMenuInstallResult(false, false, "经典菜单写入失败：" + ex.Message);
        }

        // Below build 22000 the result is classic-only with no error text, and the shell is still
        // notified of the change.
        if (!IsWindows11)
        {
            NotifyShell();
            WriteLog("win10 install ok, classic=true");
            return new ContextMenuInstallResult(classicOk, false);
        }

        try
        {
            // Explorer is restarted only after a sparse registration that succeeds; the failure
            // path below only notifies the shell.
            await RegisterSparsePackageAsync().ConfigureAwait(false);
            NotifyShell();
            RestartExplorer();
            WriteLog("install ok, sparse=true classic=true");
            return new ContextMenuInstallResult(true, true);
        }
        catch (Exception ex)
        {
            // The detail combines the HRESULT, the message and an optional hint; classicOk is
            // already true here.
            var detail = DescribeError(ex);
            WriteLog("sparse register failed: " + detail + Environment.NewLine + ex);
            NotifyShell();
            return new ContextMenuInstallResult(classicOk, false, detail);
        }
    }

    /// <summary>同步卸载。</summary>
    public static bool Uninstall()
    {
        return UninstallAsync().GetAwaiter().GetResult();
    }

    /// <summary>卸载右键菜单（稀疏包 + 经典动词）。</summary>
    public static async Task<bool> UninstallAsync()
    {
        try
        {
            // A failure removing the classic verbs returns false. A failure removing the sparse
            // package is only logged, so the method still restarts Explorer and returns true.
            UninstallClassicVerbs();
            try
            {
                await UnregisterSparsePackageAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WriteLog("sparse unregister failed: " + ex);
            }

            NotifyShell();
            RestartExplorer();
            return true;
        }
        catch (Exception ex)
        {
            WriteLog("uninstall failed: " + ex);
            return false;
        }
    }

    /// <summary>写入 HKCU 经典动词（「更多选项」）。</summary>
    private static void InstallClassicVerbs()
    {
        var exe = ExePath;

        // CreateSubKey opens existing keys, so reinstalling overwrites the values instead of
        // failing; the null-conditional calls skip the writes if a key could not be created.
        using (var key = Registry.CurrentUser.CreateSubKey(
                   @"Software\Classes\Directory\shell\" + CompressKeyName))
        {
            key?.SetValue(string.Empty, "用轻图瘦身为 JXL");
            key?.SetValue("Icon", $"\"{exe}\"");
            using (var cmd = key?.CreateSubKey("command"))
            {
                // The shell replaces %1 with the selected path; quoting both parts keeps spaces
                // intact, e.g. "C:\App\GarteDex.Windows.exe" --compress "D:\My Photos".
                cmd?.SetValue(string.Empty, $"\"{exe}\" --compress \"%1\"");
            }
        }

        // SystemFileAssociations keys attach the verb to these extensions whichever program owns
        // them.
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
        {
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\" + CompressKeyName);
            key?.SetValue(string.Empty, "用轻图瘦身为 JXL");
            key?.SetValue("Icon", $"\"{exe}\"");
            using var cmd = key?.CreateSubKey("command");
            cmd?.SetValue(string.Empty, $"\"{exe}\" --compress \"%1\"");
        }

        // .jxl files get the restore verb under its own key name.
        using (var key = Registry.CurrentUser.CreateSubKey(
                   @"Software\Classes\SystemFileAssociations\.jxl\shell\" + RestoreKeyName))
        {
            key?.SetValue(string.Empty, "用轻图还原照片");
            key?.SetValue("Icon", $"\"{exe}\"");
            using var cmd = key?.CreateSubKey("command");
            cmd?.SetValue(string.Empty, $"\"{exe}\" --restore \"%1\"");
        }
    }

    private static void UninstallClassicVerbs()
    {
        // throwOnMissingSubKey false lets removal repeat without errors; this key list must stay
        // in step with InstallClassicVerbs.
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\Directory\shell\" + CompressKeyName, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\SystemFileAssociations\.jpg\shell\" + CompressKeyName, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\SystemFileAssociations\.jpeg\shell\" + CompressKeyName, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\SystemFileAssociations\.png\shell\" + CompressKeyName, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Classes\SystemFileAssociations\.jxl\shell\" + RestoreKeyName, throwOnMissingSubKey: false);
    }

    [SupportedOSPlatform("windows10.0.19041")]
    private static async Task RegisterSparsePackageAsync()
    {
        // Runtime guard matching the attribute; InstallAsync reaches this method only on build
        // 22000 or later.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new InvalidOperationException("当前系统版本过低，无法注册 Windows 11 第一层菜单。");

        // The app directory is both where the package file is read and the external location, so
        // the .msix and the client executable must both be there; a missing certificate is only
        // logged.
        var baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        var msix = Path.Combine(baseDir, "GarteDex.ExplorerMenu.msix");
        var cer = Path.Combine(baseDir, "GarteDex.ExplorerMenu.cer");
        var clientExe = Path.Combine(baseDir, "GarteDex.Windows.exe");

        if (!File.Exists(msix))
            throw new FileNotFoundException("未找到 GarteDex.ExplorerMenu.msix，请重新编译客户端。", msix);
        if (!File.Exists(clientExe))
            throw new FileNotFoundException("未找到 GarteDex.Windows.exe。", clientExe);

        // Trust is added before the package so its signature can validate; TrustCertificate
        // catches its own errors.
        TrustCertificate(cer);

        // A trailing separator marks the location as a directory, e.g. C:\App becomes C:\App\
        // before it becomes a file Uri.
        var externalUri = new Uri(AppendDirectorySeparator(baseDir));
        Exception? signedError = null;

        try
        {
            WriteLog("add package msix=" + msix + " loc=" + baseDir);
            var pm = new PackageManager();
            var options = new AddPackageOptions
            {
                ForceUpdateFromAnyVersion = true,
                ExternalLocationUri = externalUri
            };

            var r = await pm.AddPackageByUriAsync(new Uri(msix), options).AsTask().ConfigureAwait(false);
            // The operation can complete without throwing yet carry an extended error, which is
            // rethrown so the catch below handles both cases.
            if (r.ExtendedErrorCode != null)
            {
                throw new InvalidOperationException(
                    $"AddPackage failed: {r.ErrorText} ({DescribeError(r.ExtendedErrorCode)})",
                    r.ExtendedErrorCode);
            }
        }
        catch (Exception ex)
        {
            // Any failure of the signed install falls back to loose developer-mode registration;
            // if that also throws, its exception propagates and the signed error survives only in
            // the log.
            signedError = ex;
            WriteLog("signed add failed, falling back to Register: " + DescribeError(ex));
            await RegisterLooseSparsePackageAsync(baseDir, externalUri).ConfigureAwait(false);
        }

        // Success is confirmed by querying the installed packages rather than by the call results;
        // the message depends on whether the signed path failed.
        if (!IsSparseInstalled())
        {
            throw new InvalidOperationException(signedError == null
                ? "稀疏包已提交但未出现在已安装包列表中。"
                : "签名安装与开发者注册均失败：" + DescribeError(signedError));
        }

        WriteLog("sparse register ok, location=" + baseDir);
    }

    /// <summary>
    /// 以开发者模式注册 explorer-sparse 目录下的清单，
    /// 外部位置指向客户端目录（签名安装失败时的后备）。
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    private static async Task RegisterLooseSparsePackageAsync(string baseDir, Uri externalUri)
    {
        var staging = Path.Combine(baseDir, "explorer-sparse");
        var manifestSrc = Path.Combine(staging, "AppxManifest.xml");
        // The fallback needs AppxManifest.xml staged under explorer-sparse in the base directory.
        if (!File.Exists(manifestSrc))
            throw new FileNotFoundException(
                "未找到 explorer-sparse\\AppxManifest.xml，无法在开发者模式下注册第一层菜单。",
                manifestSrc);

        var dllDest = Path.Combine(staging, "GarteDexShell.dll");
        var dllSrc = Path.Combine(baseDir, "GarteDexShell.dll");
        // The shell DLL is copied into the staging folder only when none is there, so an older
        // staged copy is not refreshed; copy errors are ignored and registration goes on.
        if (!File.Exists(dllDest) && File.Exists(dllSrc))
        {
            try { File.Copy(dllSrc, dllDest, overwrite: true); }
            catch { /* 复制失败时跳过 */ }
        }

        var manifestUri = new Uri(manifestSrc);
        var pm = new PackageManager();
        // Registers the manifest in place, unsigned, in developer mode, with the same external
        // location as the signed attempt.
        var options = new RegisterPackageOptions
        {
            ExternalLocationUri = externalUri,
            ForceUpdateFromAnyVersion = true,
            DeveloperMode = true,
            AllowUnsigned = true
        };

        WriteLog("register manifest=" + manifestSrc);
        // Same extended-error check as the signed path; the exception reaches the caller of
        // RegisterSparsePackageAsync.
        var result = await pm.RegisterPackageByUriAsync(manifestUri, options).AsTask().ConfigureAwait(false);
        if (result.ExtendedErrorCode != null)
        {
            throw new InvalidOperationException(
                $"RegisterPackage failed: {result.ErrorText} ({DescribeError(result.ExtendedErrorCode)})",
                result.ExtendedErrorCode);
        }
    }

    [SupportedOSPlatform("windows10.0.19041")]
    private static async Task UnregisterSparsePackageAsync()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            return;

        var pm = new PackageManager();
        // The matches are collected first and each version is then removed in turn; the first
        // removal that throws stops the loop and leaves the rest installed.
        var packages = pm.FindPackagesForUser(string.Empty, SparsePackageName, SparsePublisher).ToList();
        foreach (var package in packages)
        {
            WriteLog("remove package " + package.Id.FullName);
            await pm.RemovePackageAsync(package.Id.FullName).AsTask().ConfigureAwait(false);
        }
    }

    /// <summary>信任签名证书，使稀疏包可通过签名校验。</summary>
    private static void TrustCertificate(string cerPath)
    {
        // Without a .cer file the signed install depends on whatever trust already exists.
        if (!File.Exists(cerPath))
        {
            WriteLog("certificate missing: " + cerPath);
            return;
        }

        try
        {
            using var cert = X509CertificateLoader.LoadCertificateFromFile(cerPath);

            try
            {
                // The machine-wide TrustedPeople store needs elevation; a failure there is silent,
                // and the current-user store is tried either way.
                using var machine = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
                machine.Open(OpenFlags.ReadWrite);
                machine.Add(cert);
                WriteLog("trusted cert in LocalMachine: " + cert.Thumbprint);
            }
            catch
            {
                // 无管理员权限时忽略
            }

            using var user = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            user.Open(OpenFlags.ReadWrite);
            user.Add(cert);
            WriteLog("trusted cert in CurrentUser: " + cert.Thumbprint);
        }
        catch (Exception ex)
        {
            // Errors loading the certificate or writing to the current-user store are logged, not
            // thrown.
            WriteLog("trust certificate failed: " + ex.Message);
        }
    }

    private static void NotifyShell()
    {
        // The item pointers are both null, so no id-list payload is read.
        NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED,
            NativeMethods.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    private static void RestartExplorer()
    {
        try
        {
            // Kills every process named explorer, including the desktop shell, then waits half a
            // second.
            foreach (var p in Process.GetProcessesByName("explorer"))
                p.Kill();

            Thread.Sleep(500);

            // A new instance starts only if none is running after the pause.
            if (Process.GetProcessesByName("explorer").Length == 0)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe"),
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            WriteLog("restart explorer failed: " + ex);
        }
    }

    private static string DescribeError(Exception ex)
    {
        var hr = ex.HResult;
        // Known deployment HRESULTs map to hints in Chinese; any other code gets no hint.
        var hint = hr switch
        {
            unchecked((int)0x80073CFF) => "请在「设置 → 系统 → 开发者选项」打开开发人员模式或侧载应用。",
            unchecked((int)0x80073CFA) => "安装策略禁止此包，请打开开发人员模式。",
            unchecked((int)0x800B0109) => "签名证书未被信任。",
            unchecked((int)0x800B010C) => "签名证书已被吊销或不受信任。",
            unchecked((int)0x80073CF3) => "包依赖解析失败。",
            unchecked((int)0x80073CFB) => "已安装更高版本的菜单包。",
            unchecked((int)0x80073D06) => "相同版本的菜单包已安装。",
            unchecked((int)0x80080204) => "清单无效。",
            _ => string.Empty
        };

        // Falls back to the type name when the message is blank. Example: HResult 0x80073CFF with
        // message "x" gives "0x80073CFF x", then a newline and the developer-mode hint.
        var detail = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;

        if (!string.IsNullOrEmpty(hint))
            return $"0x{hr:X8} {detail}\n{hint}";

        return $"0x{hr:X8} {detail}";
    }

    private static void WriteLog(string message)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteDex");
            // The folder is created on each call, and any IO failure is swallowed so that logging
            // cannot break install or uninstall.
            Directory.CreateDirectory(dir);
            // Each line is prefixed with a local round-trip timestamp.
            File.AppendAllText(
                Path.Combine(dir, "contextmenu.log"),
                $"{DateTime.Now:o} {message}{Environment.NewLine}");
        }
        catch
        {
            // 日志失败不影响功能
        }
    }

    private static string AppendDirectorySeparator(string path)
    {
        // Empty input is returned as is, as is a path already ending in either separator.
        if (string.IsNullOrEmpty(path))
            return path;
        var sep = Path.DirectorySeparatorChar;
        if (!path.EndsWith(sep) && !path.EndsWith(Path.AltDirectorySeparatorChar))
            return path + sep;
        return path;
    }
}
