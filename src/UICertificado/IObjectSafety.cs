/*
 * Declares the COM IObjectSafety interface by its fixed GUID, along with the bit flags it
 * exchanges; IObjectSafetyImpl reports these flags to the host.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DraviTro.MP.FirmaDigital.IE
{
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig returns the method's result as its value instead of turning a failure code
        /// into an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        long GetInterfaceSafetyOptions(ref Guid iid,
            out int pdwSupportedOptions, out int pdwEnabledOptions);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        long SetInterfaceSafetyOptions(ref Guid iid,
            int dwOptionSetMask, int dwEnabledOptions);
        
    }

    [Serializable]
    [ComVisible(true)]
    public enum ObjectSafetyOptions
    {
        /// <summary>
        /// Each value is a single bit, so values can be combined with |.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
        INTERFACE_USES_DISPEX = 0x00000004,
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008
    }
}
