/*
 * Exposes signing to COM clients as a control. Each signing method asks the user to pick a
 * certificate, passes the XML and a reference URI to FirmaDigital, shows any error in a message
 * box and keeps the exception message for LogError. The static functions run when the assembly is
 * registered or unregistered for COM, and they add or remove the Control key and the CodeBase
 * value.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;

namespace DraviTro.MP.FirmaDigital.IE
{
    [Guid("4FF6C7D5-AD37-48E0-98F4-1C678BD10DA6")]
    [ProgId("DraviTro.MP.FirmaDigital.IE.UICertificado")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class UICertificado : IObjectSafetyImpl
    {

        /// <summary>
        /// Holds the latest exception message and is only overwritten when a new exception occurs,
        /// so a success does not clear it.
        /// </summary>
        string logError = string.Empty;

        public UICertificado()
        {
        }

        [ComVisible(true)]
        public string FirmaXML(string xmlFirmar, string referenceUri)
        {
            string xmlFirmado ="";
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            string msjError;
            x509Certificate2 dvX509 = new x509Certificate2();
            
            FirmaDigital dvFirmaDigital = new FirmaDigital();

            Exception exception = null;
            cert = dvX509.ObtieneCertificado(out msjError, out exception);
            if (cert != null)
            {   
                // Runs only after a certificate was chosen; its error output replaces the
                // selection message, which is empty on success.
                xmlFirmado = dvFirmaDigital.FirmaXmlString(xmlFirmar, referenceUri, cert, out msjError, out exception);
            }
            // An empty msjError means both steps succeeded; a cancelled selection leaves a message
            // here and returns "".
            if (msjError != string.Empty)
            {
                MessageBox.Show(msjError);
                if (exception!=null)
                {
                    logError = exception.Message;
                }
            }
            return xmlFirmado;
        }

        [ComVisible(true)]
        public string FirmaXMLRespuestaDTE(string xmlFirmar)
        {
            string xmlFirmado = "";
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            string msjError;
            x509Certificate2 dvX509 = new x509Certificate2();
            
            FirmaDigital dvFirmaDigital = new FirmaDigital();

            Exception exception = null;
            string refUri = "";

            // Parsed only to find the reference id; a malformed string throws to the caller here,
            // outside any catch.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlFirmar);

            try
            {
                // Takes the first attribute of the first Resultado element, so <Resultado ID="R1">
                // gives "#R1". If the element or attribute is missing, refUri stays "", which
                // references the whole document.
                refUri = "#" + doc.GetElementsByTagName("Resultado").Item(0).Attributes.Item(0).Value;
            }
            catch (Exception e)
            {
                logError = e.Message;
            }

            cert = dvX509.ObtieneCertificado(out msjError, out exception);
            if (cert != null)
            {
                xmlFirmado = dvFirmaDigital.FirmaXmlString(xmlFirmar, refUri, cert, out msjError, out exception);
            }
            if (msjError != string.Empty)
            {
                MessageBox.Show(msjError);
                if (exception != null)
                {
                    logError = exception.Message;
                }
            }
            return xmlFirmado;
        }

        [ComVisible(true)]
        public string LogError
        {
            get { return logError; }
        }

        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);

            // COM passes a full path such as HKEY_CLASSES_ROOT\CLSID\{guid}, and removing the root
            // prefix makes it relative to Registry.ClassesRoot.
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // An empty Control subkey marks the class as a control for hosts that list controls.
            RegistryKey regSubKey = regKey.CreateSubKey("Control");

            regSubKey.Close();

            regSubKey = regKey.OpenSubKey("InprocServer32", true);

            // CodeBase lets the COM runtime load the assembly from its file location rather than
            // only from the global assembly cache.
            regSubKey.SetValue("CodeBase", System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

            regSubKey.Close();
            regKey.Close();
            MessageBox.Show("Registered");

        }


        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);

            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // The false argument keeps these deletions from throwing when the key or value is
            // already absent.
            regKey.DeleteSubKey("Control", false);

            RegistryKey regSubKey = regKey.OpenSubKey("InprocServer32", true);

            if (regSubKey != null)
            {
                regSubKey.DeleteValue("CodeBase", false);
                regSubKey.Close();
            }

            regKey.Close();
            MessageBox.Show("UnRegistered");

        }
    }
}
