using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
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
            string xml = SerializeDocument();
            List<string> errors = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            string xsdPath = _config.GetValue("DigitalStorage", "AppSettings", "PathXSD");
            foreach (string xsd in SchemaFiles())
                settings.Schemas.Add(null, Path.Combine(xsdPath, xsd));
            settings.ValidationEventHandler += (sender, args) => errors.Add(args.Message);
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    while (reader.Read()) { }
            }
            catch (XmlException ex)
            {
                errors.Add(ex.Message);
            }
            return new ValidateXMLResponse { HasError = errors.Count > 0, ErrorMessage = errors.ToArray(), xmlValid = xml };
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
