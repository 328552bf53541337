/*
 * Hosts the verb objects as an out-of-process COM server. IsRequested detects the Embedding switch
 * that COM adds when it launches a local server. Run then registers one class factory per command
 * ID and pumps messages so COM calls can be delivered. It revokes the registrations when the loop
 * ends or a registration fails. Each factory call builds a fresh command object.
 */
using System;

namespace GarteDex.Windows.ExplorerCommand;

[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
internal sealed class CommandClassFactory : IClassFactory
{
    private readonly Func<object> _create;

    public CommandClassFactory(Func<object> create)
    {
        _create = create;
    }

    public int CreateInstance(nint pUnkOuter, ref Guid riid, out nint ppvObject)
    {
        ppvObject = nint.Zero;
        if (pUnkOuter != nint.Zero)
        {
            // These objects cannot be aggregated.
            return HResults.CLASS_E_NOAGGREGATION;
        }

        // A new command object is created per request, and the temporary IUnknown reference is
        // released after QueryInterface. The returned pointer therefore holds the only reference
        // this method adds, and the HRESULT, such as E_NOINTERFACE, passes through unchanged.
        var unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(_create());
        var hr = System.Runtime.InteropServices.Marshal.QueryInterface(unknown, in riid, out ppvObject);
        System.Runtime.InteropServices.Marshal.Release(unknown);
        return hr;
    }

    /// <summary>
    /// Lock counts are not tracked; the server's lifetime follows the message loop in Run.
    /// </summary>
    public int LockServer(bool fLock) => HResults.S_OK;
}

internal static class ExplorerCommandServer
{
    public static bool IsRequested(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.Equals("-Embedding", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("/Embedding", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static int Run()
    {
        uint compressRegistration = 0;
        uint restoreRegistration = 0;

        try
        {
            var hr = NativeMethods.CoRegisterClassObject(
                in CommandIds.Compress,
                new CommandClassFactory(() => new CompressCommand()),
                4u, // CLSCTX_LOCAL_SERVER
                1u, // REGCLS_MULTIPLEUSE
                out compressRegistration);
            if (hr < 0)
            {
                return hr;
            }

            hr = NativeMethods.CoRegisterClassObject(
                in CommandIds.Restore,
                new CommandClassFactory(() => new RestoreCommand()),
                4u, // CLSCTX_LOCAL_SERVER
                1u, // REGCLS_MULTIPLEUSE
                out restoreRegistration);
            // If this second registration fails, the first is still revoked in the finally block,
            // because its cookie is nonzero.
            if (hr < 0)
            {
                return hr;
            }

            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop, and Run then
            // returns 0.
            while (NativeMethods.GetMessage(out var message, nint.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(in message);
                NativeMethods.DispatchMessage(in message);
            }

            return 0;
        }
        finally
        {
            if (compressRegistration != 0)
            {
                NativeMethods.CoRevokeClassObject(compressRegistration);
            }

            if (restoreRegistration != 0)
            {
                NativeMethods.CoRevokeClassObject(restoreRegistration);
            }
        }
    }
}
