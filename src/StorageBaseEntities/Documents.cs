using System;
using DSLCommon;

namespace StorageBaseEntities
{
    // The documents of the "SQL" storage type: the same documents on the same store; the SQL storage's searches
    // answer term rows, and its references to documents not yet indexed wait for them (DigitalStorage.DigitalStorage).

    public class DocumentComprobante : DigitalStorage.Documents.DocumentComprobante
    {
        public DocumentComprobante(string indexName, Guid guidDocument, string sessionId, string xml)
            : base(indexName, guidDocument, xml)
        {
            if (xml == "")
                GetMetadata();
        }

        public DocumentComprobante(string indexName, Guid guidDocument, string xml) : base(indexName, guidDocument, xml) { }

        public void SetDocumentToMetadata(string xml)
        {
            SetDocument(xml);
        }
    }

    public class DocumentCFD : DigitalStorage.Documents.DocumentCFD
    {
        public DocumentCFD(string indexName, Guid guidDocument, DSLCommon.CFD.Comprobante document, string timeZone)
            : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentOther : DigitalStorage.Documents.DocumentOther
    {
        public DocumentOther(string indexName, Guid guidDocument, Document document) : base(indexName, guidDocument, document) { }
    }

    public class DocumentCertificate : DigitalStorage.Documents.DocumentCertificate
    {
        public DocumentCertificate(string indexName, Guid guidCertificate, string rfc, Certificado certificado)
            : base(indexName, guidCertificate, rfc, certificado) { }
    }
}
