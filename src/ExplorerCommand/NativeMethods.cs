/*
 * Win32 imports for registering and revoking COM class objects, pumping a message loop, and
 * telling the shell that associations have changed. CoRegisterClassObject returns a cookie in
 * lpdwRegister, which is the value CoRevokeClassObject takes. PostQuitMessage posts WM_QUIT, which
 * ends a GetMessage loop.
 */
using System;
using System.Runtime.InteropServices;

namespace GarteDex.Windows.ExplorerCommand
{
    internal static class NativeMethods
    {
        public const uint WM_QUIT = 0x0012;
        /// <summary>
        /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST and zero item pointers tells the shell to refresh
        /// file associations.
        /// </summary>
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0x0000;

        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject(in Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("user32.dll")]
        public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(in MSG lpMsg);

        [DllImport("user32.dll")]
        public static extern nint DispatchMessage(in MSG lpMsg);

        [DllImport("user32.dll")]
        public static extern void PostQuitMessage(int nExitCode);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        /// <summary>
        /// Fields follow the native MSG layout, with the cursor point split into two ints.
        /// </summary>
        public struct MSG
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }
    }
}
