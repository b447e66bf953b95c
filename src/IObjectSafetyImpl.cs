/*
 * Reports to a COM host, through IObjectSafety, that the object supports and has enabled the
 * untrusted-caller and untrusted-data options; UICertificado inherits this so its COM object
 * answers those queries.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DraviTro.MP.FirmaDigital.IE
{
    public class IObjectSafetyImpl : IObjectSafety
    {
        // Hacer el objeto Seguro para Scripting
        public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Both out values get the same combined flags, 1 | 2 = 3, whatever interface id is
            // asked about.
            pdwSupportedOptions = (int)m_options;
            pdwEnabledOptions = (int)m_options;
            return 0;
        }
        
        public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
        {
            // Returns 0 for any mask without changing m_options, so later queries report the same
            // flags.
            return 0;
        }

        private ObjectSafetyOptions m_options = 
            ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER |
            ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;
        
    }
}
