/*
 * Validates a batch of uploaded fiscal documents and their companion files, then prepares the
 * accepted ones for digital storage and reports progress as it goes. A batch enters through one of
 * the two constructors. A validate step (ValidateDocuments or ValidateDocumentsMetadata) fills the
 * ValidationDocument lists. The matching process step then takes only the valid entries, checks
 * the store for duplicates by content hash or by key, and either writes new metadata into a
 * per-instance temp folder or adds apps to documents already stored. Each outcome, including
 * duplicate flags and code "99" errors, is recorded on the ValidationDocument itself rather than
 * thrown, so the validate step must run before its process step.
 */
using CFDStamp.Implement.Validation;
using DSLCommon;
using DSLCommon.CFD;
using DSLCommon.CFDI;
using DSLCommon.Utilities;
using DigitalStorage;
using DigitalStorage.Documents;
using Newtonsoft.Json;
using SaciEntities.Indexer;
using SaciEntities.Sessions.Etc;
using SaciReferences.ConfigurationServices;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace CFDStamp.Implement
{
    public partial class FileUploadProvider
    {
        /// <summary>
        /// Raw uploads. The .cer handling in ValidateDocument searches this list for the matching
        /// .key file.
        /// </summary>
        private List<UploadDocument> _listFiles;
        /// <summary>
        /// Validation results in upload order, without .key files. The process steps filter this
        /// list and set flags on its items, and callers read it through ListDocuments.
        /// </summary>
        private List<ValidationDocument> _listDocuments;
        /// <summary>
        /// Only set by the metadata constructor. The first constructor leaves it null, so the
        /// metadata methods need the second constructor.
        /// </summary>
        private List<UploadDocumentMetadata> _listFilesMetadata;
        /// <summary>
        /// Kept parallel to _listDocuments by ValidateDocumentsMetadata: each wrapper holds the
        /// same ValidationDocument plus its apps and key field/value.
        /// </summary>
        private List<ValidationDocumentMetadata> _listDocumentsMetadata;
        private string _guidQueue;
        private MetadataChargingProcess _metaDataChargingProcess;

        public List<ValidationDocument> ListDocuments
        {
            get { return _listDocuments; }
            set { _listDocuments = value; }
        }

        /// <summary>
        /// Passed to StorageTypeList.getActualStorageName to choose which storage branch
        /// ProcessComprobanteDocuments uses.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";

        private IStampService _service;
        /// <summary>
        /// A randomly named folder under the system temp path, unique to each instance. It is only
        /// created by the process methods, which write staged metadata into it.
        /// </summary>
        private string _tempFolder;
        /// <summary>
        /// Starts as the upload count for validation progress. The process methods reset it to the
        /// number of valid documents.
        /// </summary>
        private int _totalToProcess;
        private ObSession _obSession;


        /// <summary>
        /// Decides the InvoiceStatus app written for new documents. Emitido maps to Invoiced (or to
        /// "Timbrado" for CFDI in the metadata path), Sellado is written as its own name, and in
        /// ProcessComprobanteDocuments any other value writes no status.
        /// </summary>
        public MetadataEstatus metadataStatus = MetadataEstatus.Sellado;
        public MetadataEstatus metadataStatusEmitido = MetadataEstatus.Emitido;

        /// <summary>
        /// Builds a provider for plain uploads. The metadata lists stay null, so only
        /// ValidateDocuments and ProcessComprobanteDocuments apply to this instance.
        /// </summary>
        public FileUploadProvider(List<UploadDocument> listFiles, ObSession obSession, string guidQueue)
        {

            _listFiles = listFiles;
            _listDocuments = new List<ValidationDocument>();
            _service = new StampService();
            _tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _obSession = obSession;
            _guidQueue = guidQueue;
            _totalToProcess = listFiles.Count();
        }

        /// <summary>
        /// Builds a provider for uploads that carry metadata. Entries may have no uploadDocument,
        /// meaning they are identified only by keyField/keyValue.
        /// </summary>
        public FileUploadProvider(List<UploadDocumentMetadata> listFiles, ObSession obSession, string guidQueue)
        {

            _listFilesMetadata = listFiles;
            // Only entries that have a file go into _listFiles, so the .cer/.key pairing in
            // ValidateDocument never meets a null upload.
            _listFiles = listFiles.Where(w => w.uploadDocument != null).Select(w => w.uploadDocument).ToList();
            _listDocuments = new List<ValidationDocument>();
            _listDocumentsMetadata = new List<ValidationDocumentMetadata>();
            _service = new StampService();
            _tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _obSession = obSession;
            _guidQueue = guidQueue;
            // Counts every entry, including those without a file. Progress in
            // ValidateDocumentsMetadata only advances for entries with a file.
            _totalToProcess = listFiles.Count();
        }

        /// <summary>
        /// Returns a ValidationDocument for one upload and never throws. Any exception is turned
        /// into an invalid result with a single code "99" item. Which branch runs depends on the
        /// lowercase extension: .xml goes to the stamp service, .cer is paired with its .key, and
        /// the extensions built from DocumentType are accepted as Other. Any other extension,
        /// including .key, keeps a blank ValidationResult.
        /// </summary>
        public ValidationDocument ValidateDocument(UploadDocument file, List<string> validOtherExt, bool notValidate = false, int isIssued = 0)
        {
            ValidationDocument vd = new ValidationDocument();
            vd.Result = new ValidationResult();
            FileInfo finfo = new FileInfo(file.fileName);
            vd.FileName = file.fileName;

            try
            {
                Guid gCompany;
                // Keeps a parsable incoming guid and replaces anything else with a new one. The
                // value is written back to the upload so later steps use the same document guid.
                vd.GuidDocument = (Guid.TryParse(file.guidDocument, out gCompany) == true ? gCompany.ToString() : Guid.NewGuid().ToString());
                file.guidDocument = vd.GuidDocument;

                // The decompressed bytes are kept on vd. The process steps read them later to
                // build the stored XML.
                vd.Document = Serializer.Decompress(file.fileCompressed);
                if (finfo.Extension.ToLower() == ".xml")
                {

                    //////CONFIGURACION DE EXPECIONES
                    Dictionary<string, entry> validationDescriptions = (new ConfigurationClient()).GetValues("Fiscal", "AppSettingsDescriptionManager");

                    // The service receives the decompressed XML as Base64 together with the
                    // session RFC.
                    string xmlString = Convert.ToBase64String(vd.Document);
                    if (!notValidate)
                    {
                        // isIssued == 1 selects the issued-document validation. Any other value
                        // uses reception validation. notValidate overrides both and calls the
                        // variant without validation.
                        if (isIssued == 1)
                            vd.Result = _service.ValidateReceptionComprobanteIssued(xmlString, _obSession.ControlTagSaci.Rfc);
                        else
                            vd.Result = _service.ValidateReceptionComprobante(xmlString, _obSession.ControlTagSaci.Rfc);
                    }
                    else
                    {
                        vd.Result = _service.ValidateReceptionComprobanteWithoutValidation(xmlString, _obSession.ControlTagSaci.Rfc);
                    }

                    if (vd.Result != null)
                    {
                        vd.DocumentType = vd.Result.documentType;

                        // Each error whose code appears in the configuration dictionary is
                        // re-decided by that entry's boolean text. "true" turns it into Success.
                        // "false" or unparsable text leaves it an Error, because TryParse yields
                        // false.
                        foreach (ValidationItemResult vdir in vd.Result.ValidationItemResult.Where(w => w.validationResult == TypeValidationResult.Error))
                        {
                            if (validationDescriptions.ContainsKey(vdir.codeValidation))
                            {
                                bool bvalidationResult;
                                Boolean.TryParse(validationDescriptions[vdir.codeValidation].valueField, out bvalidationResult);
                                vdir.validationResult = (bvalidationResult ? TypeValidationResult.Success : TypeValidationResult.Error);
                            }
                        }

                        // Validity is recomputed after the overrides. Example: two errors, one
                        // overridden to Success, leaves one Error, so IsValid is false. If both
                        // are overridden, IsValid is true.
                        vd.Result.IsValid = (vd.Result.ValidationItemResult.Where(w => w.validationResult == TypeValidationResult.Error).Count() > 0 ? false : true);
                    }
                    else
                    {
                        // When the service returns nothing, the file is treated as valid with no
                        // items and no document type.
                        vd.Result = new ValidationResult();
                        vd.Result.IsValid = true;
                    }
                }
                else if (finfo.Extension.ToLower() == ".cer")
                {
                    vd.DocumentType = MetadataType.DigitalCertificate;
                    vd.Result.documentType = MetadataType.DigitalCertificate;
                    // The key file is matched by name, so "a.cer" looks for an upload named
                    // "a.key". IsValid is only set when a match is found, and the key bytes go
                    // into ExtraDocument.
                    IEnumerable<UploadDocument> filesWithKeys = _listFiles.Where(w => w.fileName == finfo.Name.Replace(".cer", ".key"));
                    if (filesWithKeys.Count() > 0)
                    {
                        vd.Result.IsValid = true;
                        vd.Result.documentType = MetadataType.DigitalCertificate;
                        vd.ExtraDocument = Serializer.Decompress(filesWithKeys.First().fileCompressed);
                    }
                }
                else if (validOtherExt.Contains(finfo.Extension.ToLower()))
                {
                    vd.DocumentType = MetadataType.Other;
                    vd.Result.documentType = MetadataType.Other;

                    vd.Result.IsValid = true;
                }
            }
            catch (Exception e)
            {
                vd.Result = new ValidationResult();
                List<ValidationItemResult> DataValidationResult = new List<ValidationItemResult>();
                // The message includes the inner exception's message when one exists, otherwise
                // the outer message.
                DataValidationResult.Add(new ValidationItemResult { codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message : e.Message), validationResult = TypeValidationResult.Error });
                vd.Result.ValidationItemResult = DataValidationResult.ToArray<ValidationItemResult>();
                vd.Result.IsValid = false;
                vd.FileName = file.fileName;
            }

            return vd;
        }

        /// <summary>
        /// Validates every plain upload in order. Runs before ProcessComprobanteDocuments, which
        /// reads the _listDocuments it fills.
        /// </summary>
        public void ValidateDocuments(bool notValidate = false, int isIssued = 0)
        {
            List<String> validOtherExt = new List<string>();

            // Builds the accepted extensions from the DocumentType names, so DocumentType.PDF
            // becomes ".pdf".
            foreach (string typeDocName in Enum.GetNames(typeof(DocumentType)))
            {
                validOtherExt.Add("." + typeDocName.ToLower());
            }

            int i = 0;
            foreach (UploadDocument uploadDocument in _listFiles)
            {
                FileInfo finfo = new FileInfo(uploadDocument.fileName);
                i++;

                ValidationDocument vd = ValidateDocument(uploadDocument, validOtherExt, notValidate, isIssued);
                // .key files are still validated but are not listed, because their content already
                // travels in the matching .cer's ExtraDocument.
                if (finfo.Extension.ToLower() != ".key")
                {
                    _listDocuments.Add(vd);
                }

                // Passes the running count i against _totalToProcess with the bounds 5 and 35. The
                // process steps later use 40 and 70.
                SetPercentageProgress(_totalToProcess, 5, 35, i, "Validando");

            }
        }

        /// <summary>
        /// Metadata counterpart of ValidateDocuments. It fills _listDocuments and
        /// _listDocumentsMetadata side by side and runs before ProcessDocumentsMetadata. Any
        /// exception ends the loop, leaving both lists with whatever was added up to that point.
        /// </summary>
        public void ValidateDocumentsMetadata(bool notValidate = false, int isIssued = 0)
        {
            try
            {
                List<String> validOtherExt = new List<string>();

                foreach (string typeDocName in Enum.GetNames(typeof(DocumentType)))
                {
                    validOtherExt.Add("." + typeDocName.ToLower());
                }

                int i = 0;
                foreach (UploadDocumentMetadata uploadDocumentMetadata in _listFilesMetadata)
                {
                    ValidationDocument vd = null;
                    FileInfo finfo = null;
                    if (uploadDocumentMetadata.uploadDocument != null)
                    {
                        UploadDocument uploadDocument = new UploadDocument();
                        uploadDocument = uploadDocumentMetadata.uploadDocument;

                        finfo = new FileInfo(uploadDocument.fileName);
                        i++;
                        vd = ValidateDocument(uploadDocument, validOtherExt, notValidate, isIssued);

                    }
                    else
                    {
                        // An entry with no file gets a placeholder result that is valid and has a
                        // null Document. ProcessDocumentsMetadata recognises it by that null and
                        // searches by key instead of by hash.
                        vd = new ValidationDocument();
                        ValidationResult validationResult = new ValidationResult();
                        vd.Result = validationResult;
                        vd.Result.IsValid = true;
                        // A fake ".xml" name makes the .key check below pass, so keyed entries are
                        // always listed.
                        finfo = new FileInfo(".xml");
                    }


                    if (finfo.Extension.ToLower() != ".key")
                    {
                        ValidationDocumentMetadata validationDocumentMetadata = new ValidationDocumentMetadata();

                        validationDocumentMetadata.Document = vd;
                        // apps, keyField and keyValue are copied so the process step can apply the
                        // apps and run the key search.
                        validationDocumentMetadata.apps = uploadDocumentMetadata.apps;
                        validationDocumentMetadata.keyField = uploadDocumentMetadata.keyField;
                        validationDocumentMetadata.keyValue = uploadDocumentMetadata.keyValue;

                        _listDocuments.Add(vd);
                        _listDocumentsMetadata.Add(validationDocumentMetadata);
                    }

                    // i only counts entries with a file, so with keyed-only entries the count
                    // stays below _totalToProcess.
                    SetPercentageProgress(_totalToProcess, 5, 35, i, "Validando");
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stages every valid non-Other document from _listDocuments that is not already stored,
        /// choosing the storage branch by the company's actual storage name. Duplicates are flagged
        /// with IsDuplicated, and failures become code "99" errors and are logged. Other-type
        /// documents are counted but not iterated here.
        /// </summary>
        public void ProcessComprobanteDocuments()
        {
            // These queries are deferred, so each Count() and the foreach re-run the filter over
            // _listDocuments.
            var metadataDocument = _listDocuments.Where(w => w.Result.IsValid == true && w.DocumentType != MetadataType.Other);
            var otherTypeDocuments = _listDocuments.Where(w => w.Result.IsValid == true && w.DocumentType == MetadataType.Other);
            _totalToProcess = metadataDocument.Count() + otherTypeDocuments.Count();

            // Creates the temp folder. If the folder already exists this does nothing.
            Directory.CreateDirectory(_tempFolder);
            int index = 0;

            foreach (ValidationDocument d in metadataDocument)
            {
                index++;
                try
                {
                    string docString = ValidationShema.getXMLStringByBytes(d.Document);
                    // The "Lucene" storage lets DocumentComprobante check for duplicates itself.
                    // Any other storage name goes through a hash search instead.
                    if (DigitalStorage.StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL, STR_COMPANY).Equals("Lucene"))
                    {
                        DigitalStorage.Documents.DocumentComprobante documentComprobante = new DigitalStorage.Documents.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(d.GuidDocument), docString);
                        documentComprobante.SetDocumentBody();
                        // Guid.Empty from IsDuplicated means no stored copy was found, so status
                        // metadata is set and written.
                        if (documentComprobante.IsDuplicated() == Guid.Empty)
                        {
                            if (metadataStatus == DSLCommon.MetadataEstatus.Emitido)
                                documentComprobante.SetMetadataApp(new DSLCommon.MetadataAppParam { AppType = MetadataAppType.InvoiceStatus, ValueProperty = DSLCommon.MetadataEstatus.Invoiced.ToString() });
                            else if (metadataStatus == DSLCommon.MetadataEstatus.Sellado)
                                documentComprobante.SetMetadataApp(new DSLCommon.MetadataAppParam { AppType = MetadataAppType.InvoiceStatus, ValueProperty = metadataStatus.ToString() });

                            documentComprobante.SetMetadata(_tempFolder);
                        }
                        else
                        {
                            d.Result.IsDuplicated = true;
                        }



                    }
                    else
                    {
                        // Stays Guid.Empty unless a search row contains a GuidDocument term. Empty
                        // therefore means "not stored yet".
                        Guid guidDuplication = Guid.Empty;
                        StorageBaseEntities.DocumentComprobante documentComprobante = new StorageBaseEntities.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(d.GuidDocument), _obSession.Guid, docString);
                        IDigitalStorage ds = new DigitalStorage.DigitalStorage();
                        string hash = DSLCommon.Util.GetHashCodeFromString(docString);

                        // Searches the store for the exact hash term of the document text, so only
                        // identical content counts as a duplicate.
                        QueryViewerRows rowSearch = ds.SearchDocument(_obSession.ControlTagSaci.GuidDSL, "\"hash:" + hash + "\"");
                        foreach (string r in rowSearch.rows)
                        {

                            // Each row is a JSON list of index terms. The break only leaves the
                            // inner loop, so when several rows match, the last row's GuidDocument
                            // wins.
                            List<IndexTerm> indexTerms = JsonConvert.DeserializeObject<List<IndexTerm>>(r);
                            if (indexTerms != null)
                            {
                                foreach (IndexTerm indxTrm in indexTerms)
                                {
                                    if (indxTrm.Name == "GuidDocument")
                                    {
                                        guidDuplication = new Guid(indxTrm.Value);
                                        break;
                                    }
                                }
                            }

                        }

                        if (guidDuplication == Guid.Empty)
                        {
                            if (metadataStatus == DSLCommon.MetadataEstatus.Emitido)
                                documentComprobante.SetMetadataApp(new DSLCommon.MetadataAppParam { AppType = MetadataAppType.InvoiceStatus, ValueProperty = DSLCommon.MetadataEstatus.Invoiced.ToString() });
                            else if (metadataStatus == DSLCommon.MetadataEstatus.Sellado)
                                documentComprobante.SetMetadataApp(new DSLCommon.MetadataAppParam { AppType = MetadataAppType.InvoiceStatus, ValueProperty = metadataStatus.ToString() });


                            documentComprobante.SetMetadata(_tempFolder);
                        }
                        else
                        {
                            d.Result.IsDuplicated = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The document's earlier validation items are replaced by the single code "99"
                    // item. The document stays in _listDocuments marked invalid.
                    d.Result.IsValid = false;
                    d.Result.ValidationItemResult = new List<ValidationItemResult>()
                    {
                        new ValidationItemResult { codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message :  e.Message), validationResult = TypeValidationResult.Error }
                    }
                    .ToArray();
                    DSLErrorHandler.WriteError(e, MethodBase.GetCurrentMethod().Name);
                }
                // Also runs after a failure, so progress advances for every iterated document.
                SetPercentageProgress(_totalToProcess, 40, 70, index, "Procesando");
            }

        }

        /// <summary>
        /// Stages valid non-Other documents from the metadata batch. Repeats within the batch are
        /// caught by an in-memory hash list, and documents already stored are caught by a hash or
        /// key search. New documents are written as serialized Metadata files named
        /// "&lt;GuidDocument&gt;.xml" in the temp folder. For duplicates and keyed-only entries,
        /// the extra apps are added to the document already stored.
        /// </summary>
        public void ProcessDocumentsMetadata()
        {
            // Holds the hashes already seen in this batch, so a second upload with identical
            // content is flagged without searching the store.
            List<string> hashes = new List<string>();


            var metadataDocument = _listDocumentsMetadata.Where(w => w.Document.Result.IsValid == true && w.Document.DocumentType != MetadataType.Other);
            var otherTypeDocuments = _listDocumentsMetadata.Where(w => w.Document.Result.IsValid == true && w.Document.DocumentType == MetadataType.Other);
            _totalToProcess = metadataDocument.Count() + otherTypeDocuments.Count();

            string guidDocument = string.Empty;
            // Declared outside the loop and reused by the apps step below, which reads the rows
            // from the current entry's search.
            QueryViewerRows rowSearchGuid = null;

            Directory.CreateDirectory(_tempFolder);

            int index = 0;


            foreach (ValidationDocumentMetadata d in metadataDocument)
            {
                index++;
                try
                {
                    string docString;
                    XmlElement document = null;
                    bool compressed = false;
                    DocumentType documentType = DocumentType.PDF;

                    IDigitalStorage ds = new DigitalStorage.DigitalStorage();
                    if (d.Document.Document != null)
                    {
                        docString = ValidationShema.getXMLStringByBytes(d.Document.Document);
                        // Only CFD and CFDI are normalised into an XmlElement. Any other type
                        // gives null, and then nothing is written or flagged for the file.
                        document = DeserializeByDocumentType(d.Document, docString);
                        if (document != null)
                        {
                            // The hash covers an XML declaration plus the re-serialised document,
                            // so it matches the text the store indexes rather than the raw upload
                            // bytes.
                            string hash = DSLCommon.Util.GetHashCodeFromString("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + document.OuterXml);

                            if (!hashes.Contains(hash))
                            {
                                hashes.Add(hash);
                            }
                            else
                            {
                                d.Document.Result.IsDuplicated = true;
                                // A batch duplicate skips the rest of the iteration, including the
                                // apps step and the progress report.
                                continue;
                            }

                            compressed = false;
                            documentType = DSLCommon.DocumentType.Metadata;


                            rowSearchGuid = ds.SearchDocument(_obSession.ControlTagSaci.GuidDSL, "\"hash:" + hash + "\"");
                            // No rows means the content is not stored yet, so a new Metadata file
                            // is built.
                            if (rowSearchGuid.rows.Count < 1)
                            {
                                // The body is wrapped as an uncompressed Document of type Metadata
                                // and then embedded in the Metadata as an XmlElement.
                                Document documentTmp = new Document() { Body = document, Compressed = compressed, Type = documentType };
                                Metadata metadata = new Metadata();
                                metadata.Hash = hash;
                                metadata.TimeStamp = DateTime.Now;
                                metadata.Type = d.Document.Result.documentType;
                                metadata.GuidDocument = d.Document.GuidDocument;
                                metadata.Document = Serializer.GetXMLElement(Serializer.SerializeObject<Document>(documentTmp));
                                metadata.MetadataApp = new MetadataMetadataApp();


                                List<XmlElement> el = new List<XmlElement>();
                                DSLCommon.MetadataAppParam documentStatus = new MetadataAppParam();
                                documentStatus.AppType = MetadataAppType.InvoiceStatus;

                                // CFDI documents with status Emitido are written as "Timbrado".
                                // Every other case writes the status name itself, such as
                                // "Sellado".
                                if (metadata.Type == MetadataType.CFDI && metadataStatus.ToString() == "Emitido")
                                    documentStatus.ValueProperty = "Timbrado";
                                else
                                    documentStatus.ValueProperty = metadataStatus.ToString();


                                el.Add(Serializer.GetXMLElement(Serializer.SerializeObject(documentStatus.Value, documentStatus.TypeValue)));
                                // Each extra app supplied with the upload is serialised as an
                                // additional MetadataApp element after the status element.
                                if (d.apps.Count > 0)
                                {
                                    foreach (var app in d.apps)
                                    {
                                        MetadataAppParam metadataAppParams = new MetadataAppParam();
                                        metadataAppParams.AppType = app.AppType;
                                        metadataAppParams.ValueProperty = app.Value;

                                        el.Add(Serializer.GetXMLElement(Serializer.SerializeObject(metadataAppParams.Value, metadataAppParams.TypeValue)));
                                    }
                                }
                                metadata.MetadataApp.Any = el.ToArray();


                                string sm = Serializer.SerializeObject(metadata);
                                File.WriteAllText(Path.Combine(_tempFolder, d.Document.GuidDocument + ".xml"), sm);


                            }
                            else
                            {
                                d.Document.Result.IsDuplicated = true;
                            }
                        }
                    }
                    else
                    {
                        // A keyed-only entry counts as a duplicate when the store already has a
                        // document with that key field and value.
                        rowSearchGuid = ds.SearchDocument(_obSession.ControlTagSaci.GuidDSL, "\"" + d.keyField + ":" + d.keyValue + "\"");
                        if (rowSearchGuid.rows.Count > 0)
                        {
                            d.Document.Result.IsDuplicated = true;
                        }

                    }


                    // For duplicates and keyed-only entries, the apps are added to the stored
                    // document instead of a new one.
                    if (d.apps.Count > 0)
                    {
                        if (d.Document.Result.IsDuplicated || d.Document.Document == null)
                        {
                            guidDocument = string.Empty;
                            foreach (string r in rowSearchGuid.rows)
                            {
                                // The stored document guid is taken from the first row's file name
                                // without its extension. A row ending in "<guid>.xml" gives
                                // "<guid>".
                                guidDocument = Path.GetFileNameWithoutExtension(r);
                                break;
                            }

                            DocumentMetaData documentMetaData = new DocumentMetaData(GuidHandler.GetGuid(guidDocument), _obSession.ControlTagSaci.GuidDSL);

                            if (documentMetaData != null)
                            {
                                // GetMetadata is called before the apps are set, and SetMetadata
                                // after, in that order.
                                documentMetaData.GetMetadata();
                                foreach (var app in d.apps)
                                {
                                    MetadataAppParam metadataAppParams = new MetadataAppParam();
                                    metadataAppParams.AppType = app.AppType;
                                    metadataAppParams.ValueProperty = app.Value;
                                    documentMetaData.SetMetadataApp(metadataAppParams);
                                }

                                documentMetaData.SetMetadata();
                            }
                        }
                    }


                }
                catch (Exception e)
                {
                    // Same code "99" handling as ProcessComprobanteDocuments. The entry's document
                    // stays in the list marked invalid.
                    d.Document.Result.IsValid = false;
                    d.Document.Result.ValidationItemResult = new List<ValidationItemResult>()
                    {
                        new ValidationItemResult { codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message :  e.Message), validationResult = TypeValidationResult.Error }
                    }
                    .ToArray();

                    DSLErrorHandler.WriteError(e, MethodBase.GetCurrentMethod().Name);
                }
                SetPercentageProgress(_totalToProcess, 40, 70, index, "Procesando");
            }
        }

        /// <summary>
        /// Turns CFD or CFDI text into a normalised XmlElement: fixCFDEnums is applied, the text is
        /// deserialised into the matching Comprobante class, and the result is re-serialised
        /// through FiscalDocumentSerializer. Any other type returns null. Deserialisation
        /// exceptions reach the caller's catch and become code "99" errors.
        /// </summary>
        private XmlElement DeserializeByDocumentType(ValidationDocument document, string xmlString)
        {
            XmlElement documentReturn = null;

            switch (document.Result.documentType)
            {
                case MetadataType.CFD:
                    xmlString = ValidationShema.fixCFDEnums(xmlString);
                    documentReturn = Serializer.GetXMLElement(FiscalDocumentSerializer.SerializeComprobante(
                                            Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(xmlString), null)); break;

                case MetadataType.CFDI:
                    xmlString = ValidationShema.fixCFDEnums(xmlString);
                    documentReturn = Serializer.GetXMLElement(FiscalDocumentSerializer.SerializeComprobante(
                        Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(xmlString), null)); break;
            }

            return documentReturn;
        }

    }
}
