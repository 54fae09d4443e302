using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DSLCommon;
using Newtonsoft.Json;
using SaciEntities.Indexer;

namespace DigitalStorage
{
    /// <summary>
    /// Documento del almacén y sus metadatos.
    /// </summary>
    public class MetadataDocument : Interface.IDocument
    {
        protected string _indexName;
        protected Metadata _metaDocument;
        protected IDigitalStorage _serviceIndex = new DigitalStorage();

        protected MetadataDocument(string indexName, Guid guidDocument, MetadataType type)
        {
            _indexName = indexName;
            _metaDocument = new Metadata { GuidDocument = guidDocument.ToString(), Type = type, MetadataApp = new MetadataMetadataApp() };
        }

        public Guid GuidDocument
        {
            get { return new Guid(_metaDocument.GuidDocument); }
            set { _metaDocument.GuidDocument = value.ToString(); }
        }

        /// <summary>
        /// Lee del índice los metadatos del documento.
        /// </summary>
        public virtual Metadata GetMetadata()
        {
            Metadata metadata = DigitalStorage.Read(_indexName, GuidDocument, true);
            if (metadata == null)
                throw new ExceptionDSL("El documento " + GuidDocument + " no existe en el almacén.", "12103");
            SetDocument(metadata);
            return _metaDocument;
        }

        /// <summary>
        /// Lee los metadatos del documento de un renglón de búsqueda (nombre de archivo o términos en JSON).
        /// </summary>
        public Metadata GetMetadata(string row)
        {
            _metaDocument.GuidDocument = GuidOfRow(row).ToString();
            return GetMetadata();
        }

        private static Guid GuidOfRow(string row)
        {
            return row.TrimStart().StartsWith("[")
                ? new Guid(JsonConvert.DeserializeObject<List<IndexTerm>>(row).First(t => t.Name == "GuidDocument").Value)
                : new Guid(Path.GetFileNameWithoutExtension(row));
        }

        public virtual void SetDocument(Metadata metadata)
        {
            _metaDocument = metadata;
            if (_metaDocument.MetadataApp == null)
                _metaDocument.MetadataApp = new MetadataMetadataApp();
        }

        public T GetMetadataApp<T>(MetadataAppType type) where T : MetadataAppValue
        {
            XmlElement app = (_metaDocument.MetadataApp.Any ?? new XmlElement[0]).FirstOrDefault(a => a.GetAttribute("AppType") == type.ToString());
            return app == null ? null : Serializer.DeserializeObject<T>(app.OuterXml);
        }

        /// <summary>
        /// Agrega la aplicación de metadatos, o reemplaza la del mismo tipo; en el almacén "SQL", también en el documento
        /// ya guardado en el índice.
        /// </summary>
        public void SetMetadataApp(MetadataAppParam param)
        {
            _metaDocument.MetadataApp.Any = WithApp(_metaDocument.MetadataApp.Any, param);
            Metadata stored = StorageTypeList.getActualStorageName(_indexName, "company") == "SQL" ? DigitalStorage.Read(_indexName, GuidDocument) : null;
            if (stored == null)
                return;
            stored.MetadataApp = stored.MetadataApp ?? new MetadataMetadataApp();
            stored.MetadataApp.Any = WithApp(stored.MetadataApp.Any, param);
            DigitalStorage.Write(_indexName, stored);
        }

        private static XmlElement[] WithApp(XmlElement[] apps, MetadataAppParam param)
        {
            List<XmlElement> result = (apps ?? new XmlElement[0]).Where(a => a.GetAttribute("AppType") != param.AppType.ToString()).ToList();
            result.Add(Serializer.GetXMLElement(Serializer.SerializeObject(param.Value, param.TypeValue)));
            return result.ToArray();
        }

        public void AddReference(MetadataDocumentRef reference)
        {
            _metaDocument.DocumentRef = (_metaDocument.DocumentRef ?? new MetadataDocumentRef[0]).Concat(new[] { reference }).ToArray();
        }

        /// <summary>
        /// Guarda los metadatos en el índice.
        /// </summary>
        public virtual void SetMetadata()
        {
            DigitalStorage.Write(_indexName, _metaDocument);
        }

        /// <summary>
        /// Guarda los metadatos en la carpeta del lote que integra IndexDirectory_worker (sin carpeta, en el índice).
        /// </summary>
        public virtual void SetMetadata(string tempFolder)
        {
            DigitalStorage.Write(_indexName, _metaDocument, tempFolder);
        }

        public void SetMetadata(string tempFolder, bool setStatusFromDb)
        {
            SetMetadata(tempFolder);
        }

        /// <summary>
        /// Guarda el estado del documento en el índice.
        /// </summary>
        public void SetMetadata(MetadataEstatus status, bool setStatusFromDb = false)
        {
            SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Status, ValueProperty = status.ToString() });
            SetMetadata();
        }

        /// <summary>
        /// Guid del documento del índice con el mismo hash, o Guid.Empty.
        /// </summary>
        public Guid IsDuplicated()
        {
            return IsDuplicatedByTerm("hash", _metaDocument.Hash);
        }

        /// <summary>
        /// Guid del documento con el mismo hash en el lote (los hashes ya vistos) o en el índice, o Guid.Empty.
        /// </summary>
        public Guid IsDuplicated(ref Dictionary<string, Guid> hashes)
        {
            Guid found;
            if (hashes.TryGetValue(_metaDocument.Hash, out found))
                return found;
            found = IsDuplicated();
            if (found == Guid.Empty)
                hashes.Add(_metaDocument.Hash, GuidDocument);
            return found;
        }

        public Guid IsDuplicatedByTerm(string term, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Guid.Empty;
            QueryViewerRows rows = _serviceIndex.SearchDocument(_indexName, "\"" + term + ":" + value + "\"");
            string row = rows.rows.FirstOrDefault();
            return row == null ? Guid.Empty : GuidOfRow(row);
        }

        /// <summary>
        /// Pone el cuerpo del documento en sus metadatos.
        /// </summary>
        protected void SetBody(XmlElement body, DocumentType type, string hashSource)
        {
            Document document = new Document { Body = body, Compressed = false, Type = type, Size = hashSource.Length.ToString() };
            _metaDocument.Document = Serializer.GetXMLElement(Serializer.SerializeObject(document));
            _metaDocument.Hash = Util.GetHashCodeFromString(hashSource);
        }

        /// <summary>
        /// Cuerpo del documento guardado en sus metadatos.
        /// </summary>
        protected XmlElement GetBody()
        {
            return _metaDocument.Document == null ? null : Serializer.DeserializeObject<Document>(_metaDocument.Document.OuterXml).Body;
        }
    }
}
