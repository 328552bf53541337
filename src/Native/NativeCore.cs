using System.Runtime.InteropServices;

namespace GarteDex.Windows.Native;

// 与 native/include/gartedex_core.h 一一对应的 P/Invoke 声明。
// 约定: UTF-8 字符串、固定宽度整数、[UnmanagedFunctionPointer(Cdecl)] 委托。

public enum ConversionMode
{
    ShrinkJpeg = 0,
    JxlToJpeg = 1,
}

public enum QTTaskStatus
{
    Pending = 0,
    Processing = 1,
    Verifying = 2,
    Completed = 3,
    Failed = 4,
    Skipped = 5,
}

/// <summary>
/// The field order and the 128-byte inline string have to match the native struct exactly, or every
/// field after the mismatch reads wrong.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct HardwareInfo
{
    public int TotalCores;
    public int PerformanceCores;
    public int EfficiencyCores;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string ChipName;
}

public static class NativeCore
{
    // DLL 与 WinUI 可执行文件同目录分发，故用文件名解析路径
    private const string DllName = "gartedex_core.dll";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern HardwareInfo qt_detect_hardware();

    /// <summary>
    /// The files array is marshalled as UTF-8 pointers, and fileCount has to equal
    /// files.Length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qt_start_batch(
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8StringArrayMarshaler))] string[] files,
        int fileCount, ConversionMode mode, int concurrency, int effort,
        [MarshalAs(UnmanagedType.I1)] bool verifyLossless, ProgressCallback callback, nint userData);

    /// <summary>
    /// Any delegate handed to qt_start_batch must stay referenced until this call returns, or the
    /// GC may collect it while native code still holds the pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qt_cancel_batch();

    // 回调可能在工作线程触发；委托实例必须在 qt_cancel_batch 返回前保持存活
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressCallback(
        long taskId, QTTaskStatus status, float progress, long savedBytes,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string errorMsg, nint userData);
}

/// <summary>
/// Marshals a string[] as an array of UTF-8 pointers, which LPArray cannot do. A null entry ends
/// the array so that it can be freed once the call returns; the native side copies the list.
/// </summary>
internal sealed class Utf8StringArrayMarshaler : ICustomMarshaler
{
    private static readonly Utf8StringArrayMarshaler Instance = new();

    public static ICustomMarshaler GetInstance(string cookie) => Instance;

    public nint MarshalManagedToNative(object managedObj)
    {
        var strings = (string[])managedObj;
        nint array = Marshal.AllocHGlobal(nint.Size * (strings.Length + 1));
        for (int i = 0; i < strings.Length; i++)
            Marshal.WriteIntPtr(array, i * nint.Size, Marshal.StringToCoTaskMemUTF8(strings[i]));
        Marshal.WriteIntPtr(array, strings.Length * nint.Size, 0);
        return array;
    }

    public void CleanUpNativeData(nint pNativeData)
    {
        for (int i = 0; Marshal.ReadIntPtr(pNativeData, i * nint.Size) is var item && item != 0; i++)
            Marshal.FreeCoTaskMem(item);
        Marshal.FreeHGlobal(pNativeData);
    }

    public object MarshalNativeToManaged(nint pNativeData) => throw new NotSupportedException();

    public void CleanUpManagedData(object managedObj) { }

    public int GetNativeDataSize() => -1;
}
