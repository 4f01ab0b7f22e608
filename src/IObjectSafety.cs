/*
 * Declares the COM IObjectSafety interface under its fixed interface ID, through which a host
 * reads and sets the safety options a component reports for an interface.
 */
using System;
using System.Runtime.InteropServices;

namespace CaltaLio
{
    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        void GetInterfaceSafetyOptions(
            [In] int riid,
            [Out] out int pdwSupportedOptions,
            [Out] out int pdwEnabledOptions);
        void SetInterfaceSafetyOptions(
            [In]      int riid,
            [In]      int pdwSupportedOptions,
            [In]      int pdwEnabledOptions);
    }
}
