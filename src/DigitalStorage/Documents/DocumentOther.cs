/*
 * Keeps a ready-made Document (PDF, image and so on) as Other-type metadata, serializing it into
 * the body as soon as it is constructed.
 */
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Documento que no es comprobante (PDF, imágenes, acuses...).
    /// </summary>
    public class DocumentOther : MetadataDocument
    {
        private readonly Document _document;

        public DocumentOther(string indexName, Guid guidDocument, Document document) : base(indexName, guidDocument, MetadataType.Other)
        {
            _document = document;
            SetDocumentBody();
        }

        public void SetDocumentBody()
        {
            _metaDocument.Document = Serializer.GetXMLElement(Serializer.SerializeObject(_document));
            // Unlike SetBody, the hash comes from the inner body's OuterXml rather than a source
            // string, and Size stays whatever the caller put in the Document.
            _metaDocument.Hash = Util.GetHashCodeFromString(_document.Body.OuterXml);
        }
    }
}
