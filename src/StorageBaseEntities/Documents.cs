using System;
using DSLCommon;

namespace StorageBaseEntities
{
    // Documentos del tipo de almacén "SQL": los mismos documentos en el mismo almacén; sus búsquedas responden renglones
    // de términos, y sus referencias a documentos aún no indexados esperan a que se integren (DigitalStorage.DigitalStorage).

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
