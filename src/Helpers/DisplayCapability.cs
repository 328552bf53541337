/*
 * Gathers display and GPU facts through direct native calls so startup can choose options and log
 * them. DescribeEnvironment and DescribeAdapters build text for WriteStartup.
 * ProbeCompositionDevice tries to create a Direct3D 11 device, and CanAttachDesktopAcrylic runs a
 * chain of checks that reports the first failing reason. DXGI and D3D objects are reached as raw
 * pointers: Vtable wraps a vtable slot in a private delegate, and each object obtained is released
 * through slot 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GarteDex.Windows.Helpers;

/// <summary>
/// Probes for conditions under which WinUI 3 / DWM window composition fails or black-screens
/// (some remote-desktop and virtual display setups). Used to choose safe startup options and to
/// write breadcrumb diagnostics before the event loop is entered.
///
/// Marker: vm-display-1
/// </summary>
internal static class DisplayCapability
{
    internal const string Marker = "vm-display-1";

    private const int SM_REMOTESESSION = 0x1000;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const int D3D_DRIVER_TYPE_WARP = 5;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_SDK_VERSION = 7;

    /// <summary>
    /// dwOSVersionInfoSize must hold the marshaled size before the call; the CSD string is a fixed
    /// 128-character inline buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RTL_OSVERSIONINFOW
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }

    [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW lpVersionInformation);

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetShellWindow")]
    private static extern IntPtr GetShellWindow();

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(
        ref Guid riid,
        out IntPtr ppFactory);

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern int D3D11CreateDevice(
        IntPtr pAdapter,
        int driverType,
        IntPtr software,
        uint flags,
        IntPtr featureLevels,
        uint featureLevelsCount,
        uint sdkVersion,
        out IntPtr device,
        IntPtr featureLevel,
        IntPtr immediateContext);

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void WriteStartup(string line)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteDex");
            Directory.CreateDirectory(dir);
            // Each call appends one line, such as "[<local ISO-8601 time>] vm-display-1 <line>",
            // to crash.log. Any I/O failure is swallowed so logging errors do not propagate.
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:o}] {Marker} {line}\n");
        }
        catch
        {
        }
    }

    public static void ShowError(string message)
    {
        try
        {
            MessageBoxW(IntPtr.Zero, message, "轻图 - 无法启动", 0x00000010);
        }
        catch
        {
        }
    }

    public static string DescribeEnvironment()
    {
        uint build = 0;
        RTL_OSVERSIONINFOW info = default;
        // RtlGetVersion reports the OS version independent of the app's compatibility manifest; if
        // it fails, major, minor and build all stay 0.
        info.dwOSVersionInfoSize = (uint)Marshal.SizeOf<RTL_OSVERSIONINFOW>();
        if (RtlGetVersion(ref info) == 0)
        {
            build = info.dwBuildNumber;
        }

        // Produces text such as "os=10.0.<build> remote=False adapters=<DescribeAdapters text>".
        return $"os={info.dwMajorVersion}.{info.dwMinorVersion}.{build} remote={IsRemoteSession()} adapters={DescribeAdapters()}";
    }

    /// <summary>
    /// Returns true if a hardware or WARP Direct3D device can be created.
    /// </summary>
    public static bool ProbeCompositionDevice(out string kind)
    {
        // Hardware is tried first; WARP, the software rasterizer, is tried only when no hardware
        // device can be created, and kind records which one worked.
        if (TryCreateDevice(D3D_DRIVER_TYPE_HARDWARE))
        {
            kind = "hardware";
            return true;
        }

        if (TryCreateDevice(D3D_DRIVER_TYPE_WARP))
        {
            kind = "warp";
            return true;
        }

        kind = "none";
        return false;
    }

    public static bool CanAttachDesktopAcrylic(out string reason)
    {
        // Checks stop at the first failure, so the reason names only that one. For example, a
        // remote session returns "remote-session" without querying DWM or DXGI.
        if (IsRemoteSession())
        {
            reason = "remote-session";
            return false;
        }

        if (!HasInboxSystemBackdrop())
        {
            reason = "no-inbox-backdrop";
            return false;
        }

        if (!HasPhysicalDisplayAdapter(out var adapters))
        {
            reason = "virtual-gpu:" + adapters;
            return false;
        }

        // IsSupported is reached only after the native checks pass; any exception from it becomes
        // a reason naming the exception type.
        try
        {
            if (!global::Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController.IsSupported())
            {
                reason = "not-supported";
                return false;
            }
        }
        catch (Exception ex)
        {
            reason = "is-supported-threw:" + ex.GetType().Name;
            return false;
        }

        reason = "ok:" + adapters;
        return true;
    }

    private static bool IsRemoteSession()
    {
        return GetSystemMetrics(SM_REMOTESESSION) != 0;
    }

    private static bool HasInboxSystemBackdrop()
    {
        var shell = GetShellWindow();
        if (shell == IntPtr.Zero)
        {
            return false;
        }

        // Only the HRESULT is used: a successful query of this attribute on the shell window is
        // taken as support, and the value is discarded. With no shell window the check reports
        // false.
        return DwmGetWindowAttribute(shell, DWMWA_SYSTEMBACKDROP_TYPE, out _, sizeof(int)) == 0;
    }

    private static bool HasPhysicalDisplayAdapter(out string adapter)
    {
        adapter = DescribeAdapters();
        // Relies on the flavor tags from DescribeAdapters: one adapter tagged "physical" is
        // enough, while "none" or "dxgi-unavailable" yield false.
        return adapter.Contains("physical", StringComparison.Ordinal);
    }

    private static string DescribeAdapters()
    {
        var iidFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        if (CreateDXGIFactory1(ref iidFactory1, out var factory) != 0 || factory == IntPtr.Zero)
        {
            return "dxgi-unavailable";
        }

        try
        {
            var list = new List<string>();
            var enumAdapters = Vtable.Get<EnumAdapters>(factory, 7);
            // At most eight adapters are listed. Enumeration stops at the first index that fails
            // or returns no adapter, which marks the end of the list.
            for (uint i = 0; i < 8; i++)
            {
                if (enumAdapters(factory, i, out var adapter) != 0 || adapter == IntPtr.Zero)
                {
                    break;
                }

                try
                {
                    if (TryReadAdapter(adapter, out var description, out var vendor, out var device))
                    {
                        var flavor = IsVirtualGpu(vendor, device, description) ? "virtual" : "physical";
                        // Entries look like "Name (ABCD:0012) physical": vendor 43981 and device
                        // 18 are printed as four uppercase hex digits.
                        list.Add($"{description} ({vendor:X4}:{device:X4}) {flavor}");
                    }
                }
                finally
                {
                    // Slot 2 of a COM vtable is IUnknown.Release; running it in finally releases
                    // each adapter even if reading it throws.
                    Vtable.Get<Release>(adapter, 2)(adapter);
                }
            }

            return list.Count == 0 ? "none" : string.Join("; ", list);
        }
        catch
        {
            return "dxgi-unavailable";
        }
        finally
        {
            Vtable.Get<Release>(factory, 2)(factory);
        }
    }

    private static bool TryReadAdapter(IntPtr adapter, out string description, out uint vendor, out uint device)
    {
        description = "";
        vendor = 0;
        device = 0;

        const int size = 312;
        // The buffer is zeroed so any bytes that GetDesc leaves unfilled read back as zero, and it
        // is freed in finally.
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            for (var i = 0; i < size; i++)
            {
                Marshal.WriteByte(buffer, i, 0);
            }

            var getDesc = Vtable.Get<GetDesc>(adapter, 8);
            if (getDesc(adapter, buffer) != 0)
            {
                return false;
            }

            // The name is read as 128 UTF-16 characters, cut at the first NUL and trimmed. Vendor
            // and device are 32-bit values at byte offsets 256 and 260.
            description = Marshal.PtrToStringUni(buffer, 128) ?? "";
            var terminator = description.IndexOf('\0');
            if (terminator >= 0)
            {
                description = description.Substring(0, terminator);
            }

            description = description.Trim();
            vendor = (uint)Marshal.ReadInt32(buffer, 256);
            device = (uint)Marshal.ReadInt32(buffer, 260);
            // An adapter counts as readable if it has a name or a nonzero vendor; otherwise it is
            // left out of the list.
            return description.Length > 0 || vendor != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static bool IsVirtualGpu(uint vendor, uint device, string description)
    {
        if (vendor == 0x1414)
        {
            return true; // Microsoft Basic Render / WARP
        }

        // Known vendor IDs decide first. Otherwise the name is searched case-insensitively for the
        // listed words, and an adapter with both IDs zero is also treated as virtual.
        return vendor switch
        {
            0x1234 => true, // QEMU
            0x15AD => true, // VMware
            0x1AB8 => true, // Parallels
            0x1B36 => true, // Red Hat QXL
            0x5853 => true, // Xen
            0x1AF4 => true, // VirtIO
            0x80EE => true, // VirtualBox
            _ => description.Contains("Basic Render", StringComparison.OrdinalIgnoreCase) ||
                 description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
                 description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                 (device == 0 && vendor == 0)
        };
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters(IntPtr thisPtr, uint adapter, out IntPtr ppAdapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc(IntPtr thisPtr, IntPtr pDesc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint Release(IntPtr thisPtr);

    private static class Vtable
    {
        public static T Get<T>(IntPtr comObject, int slot) where T : Delegate
        {
            // A COM object's first pointer-sized field points to its vtable. The method sits at
            // slot × pointer size; for example, slot 8 is byte offset 64 in a 64-bit process.
            var vtable = Marshal.ReadIntPtr(comObject);
            var method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer<T>(method);
        }
    }

    private static bool TryCreateDevice(int driverType)
    {
        try
        {
            // Uses the default adapter with the given driver type and default feature levels and
            // requests BGRA support. Neither the device context nor the chosen feature level is
            // requested.
            var hr = D3D11CreateDevice(
                IntPtr.Zero,
                driverType,
                IntPtr.Zero,
                D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                IntPtr.Zero,
                0,
                D3D11_SDK_VERSION,
                out var device,
                IntPtr.Zero,
                IntPtr.Zero);

            if (hr != 0 || device == IntPtr.Zero)
            {
                return false;
            }

            Vtable.Get<Release>(device, 2)(device);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
