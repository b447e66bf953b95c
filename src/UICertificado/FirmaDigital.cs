/*
 * Signs an XML string with XML-DSig using the private key of a given certificate. It loads the
 * text, builds one reference with C14N canonicalization, attaches the RSA key value and the
 * certificate as key info, computes the signature and appends the Signature element to the root.
 * Failures are not thrown; they come back through the error and exception outputs.
 */
using System;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace DraviTro.MP.FirmaDigital.IE
{
    class FirmaDigital
    {
        public string FirmaXmlString(string xmlString, string nodoFirmar, X509Certificate2 x509Cert, out string error, out Exception exception)
        {

            XmlDocument doc = null;
            SignedXml sXml = null;
            Signature sig = null;
            Reference uri = null;
            XmlElement xel = null;
            KeyInfo signKeyInfo = null;
            KeyInfoX509Data cinfox509 = null;
            RSAKeyValue key = null;
            RSACryptoServiceProvider rsaKey = null;

            error = "";
            exception = null;

            try
            {
                doc = new XmlDocument();
                // Whitespace is kept as loaded so the digest is computed over the same text a
                // verifier will read.
                doc.PreserveWhitespace = true;
                doc.XmlResolver = null;
                doc.LoadXml(xmlString);

                // Crear un objeto Signed XML
                sXml = new SignedXml(doc);

                // A key of another type makes this cast throw, and the catch below reports it.
                rsaKey = (RSACryptoServiceProvider)x509Cert.PrivateKey;

                // Agregar la llave privada antes de calcular la firma
                sXml.SigningKey = x509Cert.PrivateKey;

                // Obtener la firma
                sig = sXml.Signature;

                // URI de la referencia 
                uri = new Reference(nodoFirmar);
                // The reference URI nodoFirmar selects the signed content, for example "#R1" for
                // the element whose id is R1. The C14N transform canonicalizes that content before
                // hashing.
                uri.AddTransform(new XmlDsigC14NTransform());

                sig.SignedInfo.AddReference(uri);

                signKeyInfo = new KeyInfo();

                key = new RSAKeyValue(rsaKey);

                cinfox509 = new KeyInfoX509Data(x509Cert);

                signKeyInfo.AddClause(key);
                signKeyInfo.AddClause(cinfox509);

                sig.KeyInfo = signKeyInfo;

                // Calcular firma.
                sXml.ComputeSignature();

                // recupero firma
                xel = sXml.GetXml();

                // The Signature becomes the last child of the root element, so the returned text
                // holds both the content and its signature.
                doc.DocumentElement.AppendChild(doc.ImportNode(xel, true));
            }
            catch (Exception e)
            {
                error = "Error al firmar el documento.";
                exception = e;
            }

            // An empty string means failure, so callers must check error or exception rather than
            // the text.
            return exception == null ? doc.OuterXml : "";
        }
    }
}
