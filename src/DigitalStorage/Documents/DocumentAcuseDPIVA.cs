/*
 * Wraps an AcusePACSRDD acknowledgment as an index document of type Other. SetDocumentBody
 * serializes it into the metadata body. The StorageBaseEntities class only forwards its
 * constructor.
 */
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Acuse del PSRDD de un documento digital (DPIVA).
    /// </summary>
    public class DocumentAcuseDPIVA : MetadataDocument
    {
        private readonly AcusePACSRDD _acuse;

        public DocumentAcuseDPIVA(string indexName, Guid guidDocument, AcusePACSRDD acuse) : base(indexName, guidDocument, MetadataType.Other)
        {
            _acuse = acuse;
        }

        public void SetDocumentBody()
        {
            // A null acknowledgment still gets a body: the empty element <AcusePACSRDD />, and its
            // hash and size come from that string.
            string xml = _acuse == null ? "<AcusePACSRDD />" : Serializer.SerializeObject(_acuse);
            SetBody(Serializer.GetXMLElement(xml), DocumentType.XML, xml);
        }
    }
}

namespace StorageBaseEntities
{
    public class DocumentAcuseDPIVA : DigitalStorage.Documents.DocumentAcuseDPIVA
    {
        public DocumentAcuseDPIVA(string indexName, Guid guidDocument, AcusePACSRDD acuse) : base(indexName, guidDocument, acuse) { }
    }
}
