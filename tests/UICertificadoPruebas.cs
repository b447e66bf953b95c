/*
 * xUnit tests of UICertificado under Mono. The static constructor points Mono's certificate store
 * and registry at a fresh temporary folder and imports prueba.pfx into "My" with certmgr.
 * Contestar runs a control call and answers each modal window it opens, in order, from
 * Application.Idle. The tests check valid signatures with SignedXml, and check that failures
 * return "" and fill LogError. They also cover the registry keys written and removed by
 * RegisterClass and UnregisterClass, and the IObjectSafety values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace DraviTro.MP.FirmaDigital.IE.Pruebas
{
    public class UICertificadoPruebas
    {
        const string ClaveControl = @"CLSID\{4FF6C7D5-AD37-48E0-98F4-1C678BD10DA6}";
        /// <summary>
        /// The test certificate sits next to the test assembly; its password "prueba" is used both
        /// for the import and for the thumbprint check.
        /// </summary>
        static readonly string archivoPfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prueba.pfx");

        static UICertificadoPruebas()
        {
            // Un almacén de certificados y un registro propios de las pruebas: los del usuario quedan intactos
            string carpeta = Path.Combine(Path.GetTempPath(), "UICertificadoPruebas-" + Guid.NewGuid());
            // These must be set before anything touches the store or the registry; the static
            // constructor runs before the first test does.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", carpeta);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", carpeta);
            // Adds the certificate to the "My" store, with "prueba" as the PFX password; the
            // quotes keep a path with spaces as one argument.
            ProcessStartInfo certmgr = new ProcessStartInfo("certmgr", "-add -c -p prueba My \"" + archivoPfx + "\"");
            certmgr.UseShellExecute = false;
            certmgr.RedirectStandardOutput = true;
            using (Process proceso = Process.Start(certmgr))
            {
                // Reads the output to its end before waiting, so the child cannot block on a full
                // pipe while this process waits for it to exit.
                proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
            }
        }

        // Llama al control y contesta, como lo haría el usuario, cada ventana que se abre
        static string Contestar(Func<string> llamada, params Action<Form>[] respuestas)
        {
            int siguiente = 0;
            Form ultima = null;
            // A modal dialog's message loop raises Idle repeatedly; the handler takes the topmost
            // visible form and answers it only if it differs from the last answered window. This
            // gives each new window the next answer exactly once.
            EventHandler alEsperar = (s, e) =>
            {
                Form ventana = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (ventana != null && ventana != ultima && siguiente < respuestas.Length)
                {
                    ultima = ventana;
                    respuestas[siguiente++](ventana);
                }
            };
            string resultado;
            Application.Idle += alEsperar;
            try
            {
                // The call runs synchronously, and its dialogs' loops fire the Idle handler on
                // this same thread.
                resultado = llamada();
            }
            finally
            {
                // Removed even when the call throws, so later tests get no leftover answers.
                Application.Idle -= alEsperar;
            }
            // Every answer must have been used, so the call must open exactly as many windows as
            // answers were given; Aceptar followed by Cerrar means a selector and then one message
            // window.
            Assert.Equal(respuestas.Length, siguiente);
            return resultado;
        }

        static void Aceptar(Form selector)
        {
            // Single throws unless the dialog has exactly one ListBox; the first listed
            // certificate is selected.
            selector.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
            // In the stub dialog the accept button has DialogResult.OK, so this closes the dialog
            // with the selection kept.
            selector.AcceptButton.PerformClick();
        }

        static void Cerrar(Form ventana)
        {
            ventana.Close();
        }

        static void VerificaFirma(string xmlFirmado, string referencia)
        {
            XmlDocument doc = new XmlDocument();
            // Keeps whitespace as received; any change to the text would make the digests fail to
            // match.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xmlFirmado);
            XmlElement firma = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            SignedXml sXml = new SignedXml(doc);
            sXml.LoadXml(firma);
            // The first reference's URI must be the expected one, for example "#F1".
            Assert.Equal(referencia, ((Reference)sXml.SignedInfo.References[0]).Uri);
            // With no argument, CheckSignature uses the key found in the signature's KeyInfo.
            Assert.True(sXml.CheckSignature());
            X509Certificate2 certificado = new X509Certificate2(Convert.FromBase64String(firma.GetElementsByTagName("X509Certificate")[0].InnerText));
            // The certificate embedded in the signature must be the imported test certificate.
            Assert.Equal(new X509Certificate2(archivoPfx, "prueba").Thumbprint, certificado.Thumbprint);
        }

        [Fact]
        public void FirmaXMLFirmaElNodoDeLaReferencia()
        {
            UICertificado control = new UICertificado();
            string xml = "<DTE><Documento ID=\"F1\"><Folio>1</Folio></Documento></DTE>";
            VerificaFirma(Contestar(() => control.FirmaXML(xml, "#F1"), Aceptar), "#F1");
            Assert.Equal("", control.LogError);
        }

        [Fact]
        public void FirmaXMLRespuestaDTEFirmaElResultado()
        {
            UICertificado control = new UICertificado();
            string xml = "<RespuestaDTE><Resultado ID=\"R1\"><Estado>0</Estado></Resultado></RespuestaDTE>";
            // No reference is passed, yet the signature must point at the Resultado element's ID
            // "R1".
            VerificaFirma(Contestar(() => control.FirmaXMLRespuestaDTE(xml), Aceptar), "#R1");
        }

        [Fact]
        public void SinCertificadoSeleccionadoAvisaYNoFirma()
        {
            UICertificado control = new UICertificado();
            string mensaje = null;
            Action<Form> cancelar = selector => selector.CancelButton.PerformClick();
            Action<Form> leerMensaje = aviso =>
            {
                // Reads the warning text through reflection, from the non-public field msgbox_text
                // of Mono's message box form.
                mensaje = (string)aviso.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(aviso);
                aviso.Close();
            };
            // Two windows appear: the selector, which is cancelled, then a warning. The result is
            // "".
            Assert.Equal("", Contestar(() => control.FirmaXML("<DTE ID=\"F1\"/>", "#F1"), cancelar, leerMensaje));
            Assert.Equal("No seleccionó certificado digital para realizar la firma digital", mensaje);
        }

        [Fact]
        public void XmlMalFormadoQuedaEnLogError()
        {
            UICertificado control = new UICertificado();
            // Gets the parser's own message for the same input, so the test can compare it exactly
            // with LogError.
            XmlException esperada = Assert.Throws<XmlException>(() => new XmlDocument().LoadXml("<DTE>"));
            // The malformed XML is reported only after a certificate is accepted, with a second
            // window that is closed.
            Assert.Equal("", Contestar(() => control.FirmaXML("<DTE>", "#F1"), Aceptar, Cerrar));
            Assert.Equal(esperada.Message, control.LogError);
        }

        [Fact]
        public void ReferenciaInexistenteAvisaYNoDevuelveElXmlSinFirmar()
        {
            UICertificado control = new UICertificado();
            // "#F2" matches no ID in the document, which has only F1, so the result is "" rather
            // than the unsigned input.
            Assert.Equal("", Contestar(() => control.FirmaXML("<DTE ID=\"F1\"/>", "#F2"), Aceptar, Cerrar));
            Assert.NotEqual("", control.LogError);
        }

        [Fact]
        public void RegistroCreaYBorraControlYCodeBase()
        {
            Registry.ClassesRoot.CreateSubKey(ClaveControl + @"\InprocServer32").Close();
            string clave = @"HKEY_CLASSES_ROOT\" + ClaveControl;

            // RegisterClass returns nothing and opens one window, so it is wrapped to fit
            // Contestar and answered with Cerrar.
            Contestar(() => { UICertificado.RegisterClass(clave); return ""; }, Cerrar);
            using (RegistryKey control = Registry.ClassesRoot.OpenSubKey(ClaveControl + @"\Control"))
            using (RegistryKey servidor = Registry.ClassesRoot.OpenSubKey(ClaveControl + @"\InprocServer32"))
            {
                Assert.NotNull(control);
                // CodeBase must equal the control assembly's CodeBase.
                Assert.Equal(typeof(UICertificado).Assembly.CodeBase, servidor.GetValue("CodeBase"));
            }

            Contestar(() => { UICertificado.UnregisterClass(clave); return ""; }, Cerrar);
            using (RegistryKey servidor = Registry.ClassesRoot.OpenSubKey(ClaveControl + @"\InprocServer32"))
            {
                // Unregistering removes the Control key and the CodeBase value but leaves
                // InprocServer32 in place, since servidor opens.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(ClaveControl + @"\Control"));
                Assert.Null(servidor.GetValue("CodeBase"));
            }
        }

        [Fact]
        public void EsSeguroParaScripting()
        {
            // Internet Explorer pide la interfaz por su IID estándar
            Assert.Equal(new Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), typeof(IObjectSafety).GUID);
            IObjectSafety seguridad = new UICertificado();
            Guid iid = Guid.Empty;
            int soportadas;
            int activas;
            // Even with an empty IID the call returns 0 (S_OK). The value 3 combines
            // INTERFACESAFE_FOR_UNTRUSTED_CALLER (1) and INTERFACESAFE_FOR_UNTRUSTED_DATA (2), in
            // both the supported and the enabled options.
            Assert.Equal(0, seguridad.GetInterfaceSafetyOptions(ref iid, out soportadas, out activas));
            Assert.Equal(3, soportadas);
            Assert.Equal(3, activas);
        }
    }
}
