/*
 * Lets the user pick one certificate from the current user's personal store through the standard
 * selection dialog. It returns that certificate, or null with a message, plus the exception itself
 * when one occurred.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace DraviTro.MP.FirmaDigital.IE
{
    class x509Certificate2
    {
        public X509Certificate2 ObtieneCertificado(out string mensajeError, out Exception exception)
        {
            mensajeError = "";
            X509Certificate2 objX509Cert = null;
            exception = null;
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                X509Certificate2Collection fcollection = null;
                X509Certificate2Collection scollection = null;

                // Read-only access is enough because certificates are only listed, not changed.
                store.Open(OpenFlags.ReadOnly);
                fcollection = store.Certificates;

                scollection =
                   X509Certificate2UI.SelectFromCollection(fcollection,
                   "Certificados", "Seleccione Certificado para firmar",
                   X509SelectionFlag.SingleSelection);

                // Cancelling the dialog returns an empty collection, which lands in the else
                // branch. With SingleSelection at most one certificate comes back, so the first
                // one is taken.
                if (scollection.Count > 0)
                {
                    X509Certificate2Enumerator enumerator = scollection.GetEnumerator();
                    enumerator.MoveNext();
                    objX509Cert = enumerator.Current;
                }
                else
                {
                    mensajeError = "No seleccionó certificado digital para realizar la firma digital";
                }
                store.Close();
            }
            catch (Exception e)
            {
                mensajeError = "Ocurrio un error al seleccionar el certificado";
                exception = e;
            }
            return objX509Cert;
        }
    }
}
