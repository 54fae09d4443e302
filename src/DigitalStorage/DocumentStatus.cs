using System;
using System.IO;
using DSLCommon;

namespace DigitalStorage
{
    /// <summary>
    /// Estado de timbrado de un documento, con los códigos y mensajes de error del PAC.
    /// </summary>
    public class DocumentStatus
    {
        public Guid DocumentGuid { get; set; }
        public int Status { get; set; }
        public string iError { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Guarda el estado en la carpeta status del índice (una tabla por tipo de documento).
        /// </summary>
        internal static void Save(string indexName, DocumentStatus status, int documentType)
        {
            string folder = Directory.CreateDirectory(Path.Combine(DigitalStorage.IndexFolder(indexName), "status", documentType.ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, status.DocumentGuid + ".xml"), Serializer.SerializeObject(status));
        }

        public static DocumentStatus Read(string indexName, Guid documentGuid, int documentType)
        {
            string file = Path.Combine(DigitalStorage.IndexFolder(indexName), "status", documentType.ToString(), documentGuid + ".xml");
            return File.Exists(file) ? Serializer.DeserializeObject<DocumentStatus>(File.ReadAllText(file)) : null;
        }
    }
}

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Estado de timbrado de un documento del almacén "Lucene".
    /// </summary>
    public class DocumentStatusDS
    {
        private readonly Guid _documentGuid;
        private readonly string _indexName;

        public DocumentStatusDS(Guid documentGuid, string indexName)
        {
            _documentGuid = documentGuid;
            _indexName = indexName;
        }

        public void SaveUpdateDocumentStatus(MetadataEstatus status)
        {
            DocumentStatus.Save(_indexName, new DocumentStatus { DocumentGuid = _documentGuid, Status = (int)status }, 0);
        }

        public void SaveUpdateDocumentStatusError(ExceptionDSL error)
        {
            DocumentStatus.Save(_indexName, new DocumentStatus { DocumentGuid = _documentGuid, Status = (int)MetadataEstatus.TimbradoFallido, iError = error.Code, ErrorMessage = error.Message }, 0);
        }
    }
}
