/*
 * Holds a validation result and moves it to and from the metadata record kept by the base storage
 * class. Before storing, SetMetadata wraps _document as XML in a Document envelope and places that
 * envelope in _metaDocument.Document. Only then does the base class write it. On load, the
 * GetMetadata override fetches the metadata from the base class and SetDocument unwraps it again,
 * accepting only metadata of type ValidationResult. IsDuplicated searches the index for a stored
 * validation result that points to a given document guid. Failures are logged and rethrown as
 * ExceptionDSL with a numeric code.
 */
using CFDStamp.Implement.Validation;
using DigitalStorage;
using DigitalStorage.Documents;
using DSLCommon;
using DSLCommon.Interface;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace CFDStamp.Documents
{
    public class DocumentValidationResult : DigitalStorage.Documents.DocumentValidationResult
    {
        /// <summary>
        /// The in-memory result. Every constructor first sets it to an empty ValidationResult, so
        /// GetComprobante and SerializeDocument have an object to work with before anything is
        /// loaded.
        /// </summary>
        protected ValidationResult _document;

        #region Constructor

        public DocumentValidationResult(string indexName, Guid guidDocument)
            : base(indexName, guidDocument)
        {
            _document = new ValidationResult();
        }

        public DocumentValidationResult(string indexName, Guid guidDocument, ValidationResult document)
            : base(indexName, guidDocument)
        {
            _document = new ValidationResult();
            SetDocument(document);
        }

        /// <summary>
        /// Loads metadata by file name through the base class and takes GuidDocument from its
        /// string form. new Guid throws if that string is not a valid guid. SetDocument then
        /// unwraps the body into _document.
        /// </summary>
        public DocumentValidationResult(string indexName, string fileName)
            : base(indexName)
        {
            _document = new ValidationResult();
            Metadata metaData = GetMetadata(fileName);
            GuidDocument = new Guid(metaData.GuidDocument);
            SetDocument(metaData);
        }

        #endregion

        /// <summary>
        /// Obtiene el comprobante del objeto Metadatos
        /// </summary>
        /// <returns></returns>
        public IDocumentBase GetComprobante()
        {
            // Returns the object already held, without reading storage. GetDocument reloads it
            // first.
            return _document;
        }


        /// <summary>
        /// Obtiene el comprobante del objeto Metadatos
        /// </summary>
        /// <returns></returns>
        public IDocumentBase GetDocument()
        {
            ValidationResult comprobante = new ValidationResult();

            try
            {
                // The return value is ignored because the GetMetadata override refreshes _document
                // as a side effect. _document is read only after that. Any failure is reported as
                // code 12201.
                this.GetMetadata();
                comprobante = _document;
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(ex.Message, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DocumentValidationResultGetDocument", null));
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12201").SaciMessage, "12201", ex);
            }
            return comprobante;
        }



        /// <summary>
        /// Establece un documento de datos en texto plano en la instancia
        /// </summary>
        /// <param name="document">Documento a establecer</param>
        public void SetDocument(Metadata document)
        {
            // The metadata is stored before the type check, so _metaDocument already refers to it
            // even when the check throws.
            _metaDocument = document;
            // Only ValidationResult metadata is accepted. Any other type is logged and raised as
            // code 12013.
            if (_metaDocument.Type != MetadataType.ValidationResult)
            {
                Exception ex = new Exception(DSLErrorHandler.DSLErrorConvert("12013").SaciMessage);
                DSLErrorHandler.WriteError(ex, MethodInfo.GetCurrentMethod().Name);
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12013").SaciMessage, "12013", ex);
            }

            try
            {
                // Unwraps in two steps. The stored XmlElement is serialized and read back as a
                // DSLCommon.Document envelope, and then its Body is serialized and read back as a
                // ValidationResult. Malformed XML at either step is raised as code 12202.
                DSLCommon.Document _aux = Serializer.DeserializeObject<DSLCommon.Document>(Serializer.SerializeObject<XmlElement>(_metaDocument.Document));
                _document = Serializer.DeserializeObject<CFDStamp.Implement.Validation.ValidationResult>(Serializer.SerializeObject<XmlElement>(_aux.Body));
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, MethodInfo.GetCurrentMethod().Name);
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12202").SaciMessage, "12202", ex);
            }
        }

        /// <summary>
        /// Establece un documento de datos en texto plano en la instancia
        /// </summary>
        /// <param name="document">Documento a establecer</param>
        private void SetDocument(ValidationResult document)
        {
            try
            {
                // Assigns the given reference without copying it. The constructor that receives a
                // ValidationResult uses this.
                _document = document;
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(ex.Message, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DocumentValidationResultSetDocument", null));
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12203").SaciMessage, "12203", ex);
            }
        }

        public override void SetMetadata()
        {
            // The body must be rebuilt before the base write. In the reverse order the stored
            // metadata would carry the previous _document.
            SetDocumentBody();
            base.SetMetadata();
        }

        public override void SetMetadata(string tempPath)
        {
            SetDocumentBody();
            base.SetMetadata(tempPath);
        }

        /// <summary>
        /// Because this is an override, every load driven by the base class also refreshes
        /// _document. Errors from SetDocument, including its own 12013 or 12202, reach the caller
        /// as 12103, with the earlier exception kept as the inner one.
        /// </summary>
        public override DSLCommon.Metadata GetMetadata()
        {
            Metadata metaData = base.GetMetadata();
            try
            {
                SetDocument(metaData);
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(ex.Message, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DocumentValidationResultGetMetadata", null));

                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12103").SaciMessage, "12103", ex);
            }
            return metaData;
        }

        /// <summary>
        /// Método que devuelve el resultado de validación serializado
        /// </summary>
        public string SerializeDocument()
        {
            return Serializer.SerializeObject(_document);
        }

        /// <summary>
        /// Establece el documento XML en el cuerpo de los metadatos
        /// </summary>
        public void SetDocumentBody()
        {
            try
            {
                // Builds the reverse of the unwrapping in SetDocument: an uncompressed DOCMNT_ANOT
                // envelope whose Body is the serialized _document. That envelope is serialized
                // again and stored as _metaDocument.Document. _metaDocument must already exist;
                // any failure is reported as 12203.
                DSLCommon.Document _tmpDocument = new DSLCommon.Document();
                _tmpDocument.Body = DSLCommon.Serializer.GetXMLElement(SerializeDocument());
                _tmpDocument.Compressed = false;
                _tmpDocument.Type = DSLCommon.DocumentType.DOCMNT_ANOT;
                _metaDocument.Document = DSLCommon.Serializer.GetXMLElement(DSLCommon.Serializer.SerializeObject(_tmpDocument));
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(ex.Message, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DocumentValidationResultSetDocument", null));

                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12203").SaciMessage, "12203", ex);
            }
        }

        /// <summary>
        /// Returns Guid.Empty when nothing matches. For a reference "abc" the query is
        /// "documentRefGuid:abc" (quoted) with Type="ValidationResult". When several rows match,
        /// only the first is read.
        /// </summary>
        public Guid IsDuplicated(string guidDocumentReference)
        {
            Guid guidDocument = Guid.Empty;
            DocumentMetaData metaData = new DocumentMetaData(this._indexName);
            MetadataDocument metadataDocument = metaData;
            SaciEntities.Indexer.QueryViewerRows queryViewerRows = _serviceIndex.SearchDocument(this._indexName, "\"documentRefGuid:" + guidDocumentReference + "\" Type=\"ValidationResult\"");
            if (queryViewerRows.rows.Count() > 0)
            {
                Metadata m = metadataDocument.GetMetadata(queryViewerRows.rows.First());
                // If the row yields no metadata, the result stays Guid.Empty.
                if (m != null)
                {
                    guidDocument = new Guid(m.GuidDocument);
                }
            }

            return guidDocument;
        }
    }
}
