using System;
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
    }
}
