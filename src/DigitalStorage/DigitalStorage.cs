using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DSLCommon;
using Newtonsoft.Json;
using SaciEntities.Indexer;
using SaciReferences.ConfigurationServices;

namespace DigitalStorage
{
    /// <summary>
    /// Almacén de documentos: cada documento es su Metadata, guardado como &lt;guid&gt;.xml en la carpeta de su índice
    /// dentro de la carpeta StoragePath.
    /// </summary>
    public class DigitalStorage : IDigitalStorage
    {
        /// <summary>
        /// One lock for every index and for _batches; being static, it orders threads of this
        /// process only.
        /// </summary>
        private static readonly object _lock = new object();
        // Carpeta de lote de los documentos que aún no se integran al índice ("<índice>/<guid>").
        private static readonly Dictionary<string, string> _batches = new Dictionary<string, string>();

        internal static string IndexFolder(string indexName)
        {
            // The folder is created when missing, so reading or searching an unknown index leaves
            // an empty folder behind.
            string root = new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "StoragePath");
            return Directory.CreateDirectory(Path.Combine(Path.GetFullPath(root), indexName)).FullName;
        }

        /// <summary>
        /// Metadatos del documento en el índice; con inBatch, también los de un documento que aún está en su carpeta de lote.
        /// </summary>
        internal static Metadata Read(string indexName, Guid guidDocument, bool inBatch = false)
        {
            string file = Path.Combine(IndexFolder(indexName), guidDocument + ".xml"), folder;
            lock (_lock)
            {
                // The batch folder is consulted only when inBatch is set and the index has no
                // copy; an index copy always wins.
                if (inBatch && !File.Exists(file) && _batches.TryGetValue(indexName + "/" + guidDocument, out folder))
                    file = Path.Combine(folder, guidDocument + ".xml");
                return File.Exists(file) ? Serializer.DeserializeObject<Metadata>(File.ReadAllText(file)) : null;
            }
        }

        /// <summary>
        /// Guarda los metadatos en la carpeta indicada; en el índice, con las referencias que esperaban al documento
        /// (el documento que aún está en su carpeta de lote se guarda en ella).
        /// </summary>
        internal static void Write(string indexName, Metadata metadata, string folder = null)
        {
            // Set only on the first write, so rewrites keep the original local time.
            if (metadata.TimeStamp == default(DateTime))
                metadata.TimeStamp = DateTime.Now;
            lock (_lock)
            {
                string key = indexName + "/" + metadata.GuidDocument;
                // With a folder, the document is written to its batch folder and pending
                // references are not merged yet.
                if (!string.IsNullOrEmpty(folder))
                    _batches[key] = folder;
                else if (!_batches.TryGetValue(key, out folder) || !File.Exists(Path.Combine(folder, metadata.GuidDocument + ".xml")))
                {
                    folder = IndexFolder(indexName);
                    string pending = Path.Combine(folder, "references", metadata.GuidDocument + ".xml");
                    if (File.Exists(pending))
                    {
                        metadata.DocumentRef = (metadata.DocumentRef ?? new MetadataDocumentRef[0])
                            .Concat(Serializer.DeserializeObject<MetadataDocumentRef[]>(File.ReadAllText(pending))).ToArray();
                        // The pending file is deleted so the same references are not merged again
                        // on the next write.
                        File.Delete(pending);
                    }
                }
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, metadata.GuidDocument + ".xml"), Serializer.SerializeObject(metadata));
            }
        }

        /// <summary>
        /// Términos buscables de un documento: guid, hash, Type, uuid (del timbre), documentRefGuid y sus aplicaciones.
        /// </summary>
        internal static List<IndexTerm> Terms(Metadata metadata)
        {
            List<IndexTerm> terms = new List<IndexTerm>
            {
                new IndexTerm { Name = "GuidDocument", Value = metadata.GuidDocument },
                new IndexTerm { Name = "Type", Value = ((int)metadata.Type).ToString() },
                new IndexTerm { Name = "hash", Value = metadata.Hash }
            };
            if (metadata.Document != null)
                foreach (XmlElement tfd in metadata.Document.GetElementsByTagName("TimbreFiscalDigital", "http://www.sat.gob.mx/TimbreFiscalDigital"))
                    terms.Add(new IndexTerm { Name = "uuid", Value = tfd.GetAttribute("UUID") });
            foreach (MetadataDocumentRef reference in metadata.DocumentRef ?? new MetadataDocumentRef[0])
                terms.Add(new IndexTerm { Name = "documentRefGuid", Value = reference.Guid });
            if (metadata.MetadataApp != null && metadata.MetadataApp.Any != null)
                foreach (XmlElement app in metadata.MetadataApp.Any)
                    terms.Add(new IndexTerm { Name = app.GetAttribute("AppType"), Value = app.InnerText });
            return terms;
        }

        private static bool Matches(List<IndexTerm> terms, string query)
        {
            // Accepts "name:value" or name="value", e.g. "guid:ABC" hash="F00". Every term must
            // match, names and values ignoring case; other text is ignored and a query without
            // terms matches every document.
            foreach (Match m in Regex.Matches(query, "\"(?<n>\\w+):(?<v>[^\"]*)\"|(?<n>\\w+)=\"(?<v>[^\"]*)\""))
            {
                string name = m.Groups["n"].Value, value = m.Groups["v"].Value;
                if (name.Equals("guid", StringComparison.OrdinalIgnoreCase))
                    name = "GuidDocument";
                MetadataType type;
                // Enum.TryParse also accepts a numeric string and is case-sensitive here, so a
                // name in other case is compared as typed.
                if (name == "Type" && Enum.TryParse(value, out type))
                    value = ((int)type).ToString();
                if (!terms.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && string.Equals(t.Value, value, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            return true;
        }

        private static IEnumerable<KeyValuePair<string, Metadata>> Find(string indexName, string query)
        {
            List<KeyValuePair<string, Metadata>> found = new List<KeyValuePair<string, Metadata>>();
            lock (_lock)
                foreach (string file in Directory.GetFiles(IndexFolder(indexName), "*.xml"))
                {
                    Metadata metadata = Serializer.DeserializeObject<Metadata>(File.ReadAllText(file));
                    if (Matches(Terms(metadata), query))
                        found.Add(new KeyValuePair<string, Metadata>(file, metadata));
                }
            return found;
        }

        /// <summary>
        /// Busca con términos "campo:valor" (o campo="valor"); los renglones son los nombres de archivo de los documentos
        /// en el almacén "Lucene", y sus términos en JSON en el almacén "SQL".
        /// </summary>
        public QueryViewerRows SearchDocument(string indexName, string query)
        {
            // Any storage name other than exactly "SQL" yields file names.
            bool sql = StorageTypeList.getActualStorageName(indexName, "company") == "SQL";
            return new QueryViewerRows
            {
                rows = Find(indexName, query).Select(f => sql ? JsonConvert.SerializeObject(Terms(f.Value)) : Path.GetFileName(f.Key)).ToList()
            };
        }

        public void DeleteFile(string indexName, string query, bool deleteReferences)
        {
            // The lock is held across search and delete, so no write from this process lands
            // between them; Find locking again is allowed because Monitor locks are reentrant.
            lock (_lock)
                foreach (KeyValuePair<string, Metadata> found in Find(indexName, query))
                    File.Delete(found.Key);
        }

        /// <summary>
        /// Integra al índice los documentos de una carpeta de lote.
        /// </summary>
        void IDigitalStorage.IndexDirectory_worker(Dictionary<string, object> args)
        {
            string indexName = (string)args["indexName"], folder = (string)args["directoryPath"];
            // A missing folder is a no-op.
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                lock (_lock)
                    _batches.Remove(indexName + "/" + Path.GetFileNameWithoutExtension(file));
                Write(indexName, Serializer.DeserializeObject<Metadata>(File.ReadAllText(file)));
            }
            // Deleted only after every file was written; an exception midway leaves the folder and
            // its remaining files.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Índice que guarda el documento (los guid de los documentos son únicos en el almacén).
        /// </summary>
        private static string IndexOf(string documentGuid)
        {
            string root = Path.GetFullPath(new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "StoragePath"));
            // First index folder holding the file; documents only in a batch folder are not found.
            string file = Directory.Exists(root) ? Directory.GetDirectories(root).Select(d => Path.Combine(d, documentGuid + ".xml")).FirstOrDefault(File.Exists) : null;
            if (file == null)
                throw new ExceptionDSL("El documento " + documentGuid + " no existe en el almacén.", "12103");
            // The folder name is the index name.
            return Path.GetFileName(Path.GetDirectoryName(file));
        }

        public Certificado getCertificateComplete(string sessionId, string certificateId)
        {
            return getCertificateCompleteWOSession(IndexOf(certificateId), certificateId, null);
        }

        public void SetMetadataApp(string sessionId, string documentId, MetadataAppType type, string value)
        {
            Documents.DocumentMetaData document = new Documents.DocumentMetaData(new Guid(documentId), IndexOf(documentId));
            document.GetMetadata();
            document.SetMetadataApp(new MetadataAppParam { AppType = type, ValueProperty = value });
            document.SetMetadata();
        }

        public void SaveUpdateDocumentStatus(string indexName, DocumentStatus status, int documentType)
        {
            DocumentStatus.Save(indexName, status, documentType);
        }

        public void SaveUpdateDocumentStatusError(ExceptionDSL error, string indexName, string documentId, int documentType)
        {
            // Always records TimbradoFallido; documentId must be in Guid format or new Guid
            // throws.
            DocumentStatus.Save(indexName, new DocumentStatus { DocumentGuid = new Guid(documentId), Status = (int)MetadataEstatus.TimbradoFallido, iError = error.Code, ErrorMessage = error.Message }, documentType);
        }

        /// <summary>
        /// XML del cuerpo de un documento del índice.
        /// </summary>
        public string GetXMLString(string indexName, string documentGuid)
        {
            return new Documents.DocumentComprobante(indexName, new Guid(documentGuid)).GetDocument();
        }

        /// <summary>
        /// Certificado con su llave guardado en el índice.
        /// </summary>
        public Certificado getCertificateCompleteWOSession(string indexName, string certificateGuid, string rfc)
        {
            return (Certificado)new Documents.DocumentCertificate(indexName, new Guid(certificateGuid), rfc).GetDocument();
        }

        /// <summary>
        /// Agrega una referencia a un documento; si aún no está en el índice, la referencia espera a que se integre.
        /// </summary>
        public void SetReferenceWOSession(string indexName, string documentGuid, MetadataDocumentRef reference, int option)
        {
            lock (_lock)
            {
                // Read without inBatch, so a document still in its batch folder gets its reference
                // queued and merged when it is written to the index.
                Metadata metadata = Read(indexName, new Guid(documentGuid));
                if (metadata != null)
                {
                    metadata.DocumentRef = (metadata.DocumentRef ?? new MetadataDocumentRef[0]).Concat(new[] { reference }).ToArray();
                    // Write takes _lock again; Monitor locks are reentrant, so this does not
                    // deadlock.
                    Write(indexName, metadata);
                    return;
                }
                string pending = Path.Combine(Directory.CreateDirectory(Path.Combine(IndexFolder(indexName), "references")).FullName, documentGuid + ".xml");
                MetadataDocumentRef[] refs = File.Exists(pending) ? Serializer.DeserializeObject<MetadataDocumentRef[]>(File.ReadAllText(pending)) : new MetadataDocumentRef[0];
                // References accumulate as sent; the same reference added twice is stored twice.
                File.WriteAllText(pending, Serializer.SerializeObject(refs.Concat(new[] { reference }).ToArray()));
            }
        }
    }
}
