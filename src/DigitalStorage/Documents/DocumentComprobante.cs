using System;
using System.Xml;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Comprobante (CFD, CFDI o Retenciones) guardado con su XML tal como se recibió.
    /// </summary>
    public class DocumentComprobante : MetadataDocument
    {
        private string _xml;

        public DocumentComprobante(string indexName, Guid guidDocument, string xml) : base(indexName, guidDocument, MetadataType.Other)
        {
            _xml = xml;
        }

        public DocumentComprobante(string indexName, Guid guidDocument) : base(indexName, guidDocument, MetadataType.Other)
        {
            GetMetadata();
        }

        /// <summary>
        /// Pone el XML en el cuerpo de los metadatos, con el tipo de comprobante que indican su raíz y versión.
        /// </summary>
        public void SetDocumentBody()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(_xml);
            XmlElement root = doc.DocumentElement;
            string version = root.GetAttribute("version") + root.GetAttribute("Version");
            if (root.LocalName == "Retenciones")
                _metaDocument.Type = MetadataType.Retencion;
            else if (root.LocalName == "Comprobante")
                _metaDocument.Type = version.StartsWith("2") ? MetadataType.CFD : MetadataType.CFDI;
            SetBody(root, DocumentType.XML, _xml);
        }

        public string GetDocument()
        {
            if (string.IsNullOrEmpty(_xml))
            {
                if (_metaDocument.Document == null)
                    GetMetadata();
                XmlElement body = GetBody();
                _xml = body == null ? "" : body.OuterXml;
            }
            return _xml;
        }

        public void SetDocument(string xml)
        {
            _xml = xml;
            SetDocumentBody();
        }

        /// <summary>
        /// Agrega las aplicaciones de metadatos de la sección metadataapp de los parámetros (llave: tipo de aplicación).
        /// </summary>
        public void SetMetadataApp(DocumentParameters parameters)
        {
            foreach (Parameter parameter in parameters.GetParameterItems("metadataapp"))
            {
                MetadataAppType type;
                if (Enum.TryParse(parameter.Key, out type))
                    SetMetadataApp(new MetadataAppParam { AppType = type, ValueProperty = parameter.Value });
            }
        }

        public override void SetDocument(Metadata metadata)
        {
            base.SetDocument(metadata);
            _xml = null;
        }
    }
}
