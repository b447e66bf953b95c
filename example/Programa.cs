/*
 * Runs the signing control outside a browser from the command line. "registrar" and "desregistrar"
 * first create the control's InprocServer32 key under HKEY_CLASSES_ROOT, then call RegisterClass
 * or UnregisterClass with the full key path. "firmar FILE REF" and "dte FILE" first query
 * IObjectSafety as a page's script host would, then sign the file's text and print the result and
 * any LogError. The process exits with 0 on success, 1 when signing returns an empty string, and 2
 * on bad arguments.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DraviTro.MP.FirmaDigital.IE.Ejemplo
{
    // Hace la parte de Internet Explorer (crear el control, preguntarle si es seguro, llamarlo desde el script)
    // y la de regasm (crear la clave del CLSID y llamar a RegisterClass/UnregisterClass), que no corren aquí.
    class Programa
    {
        /// <summary>
        /// Relative to HKEY_CLASSES_ROOT; the tests use the same path.
        /// </summary>
        const string ClaveControl = @"CLSID\{4FF6C7D5-AD37-48E0-98F4-1C678BD10DA6}";

        /// <summary>
        /// The signing calls open Windows Forms windows, as the tests show, and those run on a
        /// single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // With no argument the command is empty, so it falls through to the usage message and
            // exit code 2.
            string comando = args.Length > 0 ? args[0] : "";
            if (comando == "registrar" || comando == "desregistrar")
            {
                // The tests read the CodeBase value back from under InprocServer32, so this key
                // must exist before RegisterClass runs; only its existence matters, so it is
                // closed at once.
                Registry.ClassesRoot.CreateSubKey(ClaveControl + @"\InprocServer32").Close();
                if (comando == "registrar")
                {
                    UICertificado.RegisterClass(@"HKEY_CLASSES_ROOT\" + ClaveControl);
                }
                else
                {
                    UICertificado.UnregisterClass(@"HKEY_CLASSES_ROOT\" + ClaveControl);
                }
                return 0;
            }
            // && binds tighter than ||, so "firmar" needs exactly a file and a reference and "dte"
            // exactly a file; "dte a.xml x" is rejected.
            if (!(comando == "firmar" && args.Length == 3 || comando == "dte" && args.Length == 2))
            {
                Console.Error.WriteLine("Uso: Ejemplo.exe firmar ARCHIVO.xml REFERENCIA | dte ARCHIVO.xml | registrar | desregistrar");
                return 2;
            }

            UICertificado control = new UICertificado();
            IObjectSafety seguridad = control;
            // The IID of IDispatch, the interface scripts call through.
            Guid iidIDispatch = new Guid("00020400-0000-0000-C000-000000000046");
            int soportadas;
            int activas;
            seguridad.GetInterfaceSafetyOptions(ref iidIDispatch, out soportadas, out activas);
            Console.WriteLine("Opciones de seguridad: soportadas {0}, activas {1}", soportadas, activas);

            string xml = File.ReadAllText(args[1]);
            // "dte" passes no reference; in the tests FirmaXMLRespuestaDTE signs "#R1", taken from
            // the Resultado element's ID.
            string xmlFirmado = comando == "dte" ? control.FirmaXMLRespuestaDTE(xml) : control.FirmaXML(xml, args[2]);
            Console.WriteLine(xmlFirmado);
            if (control.LogError != string.Empty)
            {
                Console.WriteLine("LogError: " + control.LogError);
            }
            // Cancelled selection, malformed XML and an unknown reference all yield "" in the
            // tests, which gives exit code 1.
            return xmlFirmado == "" ? 1 : 0;
        }
    }
}
