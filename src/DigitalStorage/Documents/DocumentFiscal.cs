using System;
using System.IO;
using System.Linq;
using DSLCommon;
using SaciReferences.ConfigurationServices;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Documento fiscal del almacén cuyo cuerpo es el XML de su clase T.
    /// </summary>
    public abstract class DocumentFiscal<T> : MetadataDocument where T : class
    {
        protected readonly ConfigurationClient _config = new ConfigurationClient();
        protected T _document;
        protected readonly string _timeZone;

        protected DocumentFiscal(string indexName, Guid guidDocument, MetadataType type, string timeZone) : base(indexName, guidDocument, type)
        {
            _timeZone = timeZone;
        }

        protected DocumentFiscal(string indexName, Guid guidDocument, MetadataType type, T document, string timeZone) : this(indexName, guidDocument, type, timeZone)
        {
            _document = document;
        }

        protected virtual string SerializeDocument()
        {
            return Serializer.SerializeObject(_document);
        }

        /// <summary>
        /// Esquemas (en la carpeta PathXSD) contra los que se valida el documento.
        /// </summary>
        protected abstract string[] SchemaFiles();

        /// <summary>
        /// Serializa el documento y lo valida contra sus esquemas.
        /// </summary>
        public ValidateXMLResponse ValidateDocument(string timeZone)
        {
            string xsdPath = _config.GetValue("DigitalStorage", "AppSettings", "PathXSD");
            return Util.ValidateXml(SerializeDocument(), SchemaFiles().Select(xsd => Path.Combine(xsdPath, xsd)));
        }

        /// <summary>
        /// Pone el XML del documento en el cuerpo de sus metadatos.
        /// </summary>
        public void SetDocumentBody()
        {
            string xml = SerializeDocument();
            SetBody(Serializer.GetXMLElement(xml), DocumentType.XML, xml);
        }

        public override void SetDocument(Metadata metadata)
        {
            base.SetDocument(metadata);
            _document = Serializer.DeserializeObject<T>(GetBody().OuterXml);
        }
    }
}
