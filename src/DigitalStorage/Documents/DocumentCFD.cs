/*
 * Stores a CFD 2.x Comprobante as a fiscal document. DocumentFiscal handles the body and
 * validation, while this class picks the schema by version and serializes with the time zone.
 */
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// CFD 2.x del almacén.
    /// </summary>
    public class DocumentCFD : DocumentFiscal<DSLCommon.CFD.Comprobante>
    {
        public DocumentCFD(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.CFD, timeZone) { }

        public DocumentCFD(string indexName, Guid guidDocument, DSLCommon.CFD.Comprobante document, string timeZone)
            : base(indexName, guidDocument, MetadataType.CFD, document, timeZone) { }

        protected override string[] SchemaFiles()
        {
            // Only "2.0" maps to cfdv2.xsd; any other version, null included, gets cfdv22.xsd.
            return new[] { _document.version == "2.0" ? "cfdv2.xsd" : "cfdv22.xsd" };
        }

        protected override string SerializeDocument()
        {
            return FiscalDocumentSerializer.SerializeComprobante(_document, _timeZone);
        }
    }
}
