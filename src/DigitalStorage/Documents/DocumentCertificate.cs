using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Certificado de sello digital de la empresa guardado con su llave privada.
    /// </summary>
    public class DocumentCertificate : MetadataDocument
    {
        protected readonly string _rfc;
        protected Certificado _certificado;

        public DocumentCertificate(string indexName, Guid guidCertificate, string rfc) : base(indexName, guidCertificate, MetadataType.Certificate)
        {
            _rfc = rfc;
        }

        public DocumentCertificate(string indexName, Guid guidCertificate, string rfc, Certificado certificado) : this(indexName, guidCertificate, rfc)
        {
            _certificado = certificado;
            string xml = Serializer.SerializeObject(certificado);
            SetBody(Serializer.GetXMLElement(xml), DocumentType.XML, certificado.LlavePublica);
        }

        /// <summary>
        /// El certificado con su llave (Certificado), leído del almacén si no se dio al crear el documento.
        /// </summary>
        public object GetDocument()
        {
            if (_certificado == null)
            {
                GetMetadata();
                _certificado = Serializer.DeserializeObject<Certificado>(GetBody().OuterXml);
            }
            return _certificado;
        }

        /// <summary>
        /// Comprueba que la contraseña abre la llave, que la llave es la del certificado y que el certificado es del RFC;
        /// si todo es correcto entrega el PFX.
        /// </summary>
        public ValidateCerResponse ValidateDocument(string password)
        {
            Certificado certificado = (Certificado)GetDocument();
            byte[] cer = Convert.FromBase64String(certificado.LlavePublica);
            System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
            byte[] pfx = null;
            try
            {
                pfx = BusinessLayer.MakeCert.generatePFX(cer, Convert.FromBase64String(certificado.LlavePrivada), password);
                X509Certificate2 x509 = new X509Certificate2(pfx, password);
                RSAParameters publicKey = ((RSA)x509.PublicKey.Key).ExportParameters(false);
                if (!publicKey.Modulus.SequenceEqual(((RSA)x509.PrivateKey).ExportParameters(false).Modulus))
                    errors.Add("La llave privada no corresponde al certificado.");
                if (!string.IsNullOrEmpty(_rfc) && x509.Subject.IndexOf(_rfc, StringComparison.OrdinalIgnoreCase) < 0)
                    errors.Add("El certificado no pertenece al RFC " + _rfc + ".");
            }
            catch (Exception)
            {
                errors.Add("La contraseña de la llave privada no es válida.");
            }
            return new ValidateCerResponse { HasError = errors.Count > 0, ErrorMessage = errors.ToArray(), PFX = errors.Count > 0 ? null : pfx };
        }
    }
}
