/*
 * Interop declarations for a COM class factory, an Explorer command, and the shell item and
 * item-array interfaces it receives. Every method uses PreserveSig, so failures come back as
 * HRESULT ints instead of exceptions. Most inputs and outputs are raw nint pointers. Method order
 * must follow the native vtable after the three IUnknown slots; reordering any method would call
 * the wrong slot.
 */
using System;
using System.Runtime.InteropServices;

namespace GarteDex.Windows.ExplorerCommand
{
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        [PreserveSig]
        int CreateInstance(nint pUnkOuter, [In] ref Guid riid, out nint ppvObject);

        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [ComImport]
    [Guid("A08CE4D0-FA25-44AB-B57C-C7B1C323E0B9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExplorerCommand
    {
        [PreserveSig]
        int GetTitle(nint psiItemArray, out nint ppszName);

        [PreserveSig]
        int GetIcon(nint psiItemArray, out nint ppszIcon);

        [PreserveSig]
        int GetToolTip(nint psiItemArray, out nint ppszInfotip);

        [PreserveSig]
        int GetCanonicalName(out Guid pguidCommandName);

        /// <summary>
        /// fOkToBeSlow is marshalled as a 4-byte Win32 BOOL, and pCmdState receives the command
        /// state as a raw uint.
        /// </summary>
        [PreserveSig]
        int GetState(nint psiItemArray, [MarshalAs(UnmanagedType.Bool)] bool fOkToBeSlow, out uint pCmdState);

        [PreserveSig]
        int Invoke(nint psiItemArray, nint pbc);

        [PreserveSig]
        int GetFlags(out uint pFlags);

        [PreserveSig]
        int EnumSubCommands(out nint ppEnum);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        [PreserveSig]
        int BindToHandler(nint pbc, in Guid bhid, in Guid riid, out nint ppv);

        [PreserveSig]
        int GetParent(out nint ppsi);

        [PreserveSig]
        int GetDisplayName(uint sigdnName, out nint ppszName);

        [PreserveSig]
        int GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

        [PreserveSig]
        int Compare(nint psi, uint hint, out int piOrder);
    }

    [ComImport]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItemArray
    {
        [PreserveSig]
        int BindToHandler(nint pbc, in Guid bhid, in Guid riid, out nint ppv);

        [PreserveSig]
        int GetPropertyStore(uint flags, in Guid riid, out nint ppv);

        [PreserveSig]
        int GetPropertyDescriptionList(ref PROPERTYKEY keyType, in Guid riid, out nint ppv);

        [PreserveSig]
        int GetAttributes(uint attribFlags, uint sfgaoMask, out uint psfgaoAttribs);

        [PreserveSig]
        int GetCount(out uint pdwNumItems);

        /// <summary>
        /// Unlike the other outputs here, the item comes back as a managed IShellItem wrapper
        /// rather than a raw pointer.
        /// </summary>
        [PreserveSig]
        int GetItemAt(uint dwIndex, out IShellItem ppsi);

        [PreserveSig]
        int EnumItems(out nint ppenumShellItems);
    }

    /// <summary>
    /// Field order matches the native layout of a GUID followed by a 32-bit property id.
    /// </summary>
    internal struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
    }
}
