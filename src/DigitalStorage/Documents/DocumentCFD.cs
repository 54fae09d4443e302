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

        protected override string SerializeDocument()
        {
            return FiscalDocumentSerializer.SerializeComprobante(_document, _timeZone);
        }
    }
}
