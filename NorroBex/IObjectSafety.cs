/*
 * Declares the standard COM IObjectSafety interface under its fixed IID. PreserveSig makes both
 * methods return the raw HRESULT instead of throwing on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace NorroBex
{
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectSafety
    {
        [PreserveSig]
        Int32 GetInterfaceSafetyOptions(ref Guid riid, out Int32 pdwSupportedOptions, out Int32 pdwEnabledOptions);

        [PreserveSig]
        Int32 SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions);
    }
}
