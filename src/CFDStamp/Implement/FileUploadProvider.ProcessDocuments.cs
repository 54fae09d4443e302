/*
 * Stores each upload item already marked valid, first the fiscal XML documents and certificates,
 * then all other files. Each item becomes a storage document object whose class depends on whether
 * the active storage backend is "Lucene". Items are checked for duplicates by content hash and,
 * for receipts and retentions, by the TimbreFiscalDigital UUID. Duplicates are recorded on
 * item.Result. Other items get status, validation and file-name metadata written under
 * _tempFolder, plus a separate validation-result document that references them. Per-item failures
 * become a code "99" error, and progress is reported once per item across both loops.
 */
using System;
using System.Linq;
using System.Xml;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using CFDStamp.Implement.Validation;
using CFDStamp.Documents;
using CFDStamp.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Path = System.IO.Path;
using System.Runtime.Serialization.Json;
using StorageBaseEntities;

namespace CFDStamp.Implement {
    public partial class FileUploadProvider {

        /// <summary>
        /// isIssued equal to 1 stores metadataStatusEmitido as the DocumentStatus; any other value
        /// stores metadataStatus. The value is also passed unchanged to every
        /// SetChargingProcessInformation call.
        /// </summary>
        public void ProcessDocuments(int isIssued = 0) {
            // Passed by ref to every IsDuplicated call in both loops, so whatever those calls
            // record here carries over to later items of the same batch, CFD or not.
            Dictionary<String, Guid> SHA256 = new Dictionary<String, Guid>();
            // Maps a TimbreFiscalDigital UUID to the GUID of the first item in this batch that
            // carried it. It is used only by the receipt and retention branches, which share it,
            // so a receipt and a retention with the same UUID also collide.
            Dictionary<String, Guid> TFD = new Dictionary<String, Guid>();

            // Must exist before any SetMetadata call writes into it. CreateDirectory leaves an
            // existing folder as it is.
            Directory.CreateDirectory(_tempFolder);
            // Both queries are deferred and filter on item.DocumentType, while the switch below
            // selects on item.Result.documentType. The split is made by the first, the handling by
            // the second.
            var listValidateCFD = _listDocuments.Where(w => w.Result.IsValid && w.DocumentType != DSLCommon.MetadataType.XML_Other);
            var listValidateContabilidad = _listDocuments.Where(w => w.Result.IsValid && w.DocumentType == DSLCommon.MetadataType.XML_Other);
            // Counted once before either loop runs, so it is the fixed denominator for progress
            // even though items change IsValid while being processed.
            _totalToProcess = listValidateCFD.Count() + listValidateContabilidad.Count();
            // One counter shared by both loops, so progress keeps rising. For example, 3 CFD items
            // and 2 other files give a total of 5, and the counter reaches 5 after the last file.
            int _processedDocuments = 0;
            DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
            // Resolved once per call. "Lucene" selects the DigitalStorage.Documents classes and
            // object-level AddReference; any other name selects the StorageBaseEntities classes
            // and ds.SetReferenceWOSession for validation references.
            string actualStorageName = DigitalStorage.StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

            foreach (var item in listValidateCFD) { // CFD
                _processedDocuments++;
                try {
                    // Decoded by ValidationShema.getXMLStringByBytes for every type, although
                    // certificates never parse the result.
                    string strDoc = ValidationShema.getXMLStringByBytes(item.Document);
                    XmlDocument doc = new XmlDocument();
                    // Certificates are raw key bytes, not XML, so parsing is skipped for them. For
                    // other types, malformed XML throws here and lands in the catch as a code "99"
                    // error.
                    if (item.Result.documentType != DSLCommon.MetadataType.Certificate) doc.LoadXml(strDoc);
                    switch (item.Result.documentType) {
                        case DSLCommon.MetadataType.Invoice: // CFD
                            // Only the invoice branch copies the detected type back onto
                            // item.DocumentType.
                            item.DocumentType = item.Result.documentType;
                            doc = ValidationShema.fixCFDEnums(doc);
                            // The XML is passed through fixCFDEnums before being deserialized into
                            // a Comprobante, and that object feeds the DocumentCFD constructor.
                            DSLCommon.CFD.Comprobante objCFD = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(doc.OuterXml);

                            // Declared dynamic because the two storage classes are unrelated types
                            // sharing member names. Members bind at run time, and a missing member
                            // throws into the catch below.
                            dynamic objDocument = null;
                            if (actualStorageName.Equals("Lucene"))
                                objDocument = new DigitalStorage.Documents.DocumentCFD(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), objCFD, _obSession.ControlTagSaci.timeZone);
                            else
                                objDocument = new StorageBaseEntities.DocumentCFD(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), objCFD, _obSession.ControlTagSaci.timeZone);
                            
                            objDocument.SetDocumentBody();
                            
                            // A non-empty GUID means a match by hash. The object takes the
                            // existing GUID, and the item is marked duplicated and invalid with
                            // field "Hash". SetChargingProcessInformation then runs with true, and
                            // nothing further is stored for it.
                            dynamic duplicatedDocument = objDocument.IsDuplicated(ref SHA256);
                            if (duplicatedDocument != Guid.Empty) {
                                objDocument.GuidDocument = duplicatedDocument;
                                item.Result.IsDuplicated = true;
                                item.Result.IsValid = false;
                                item.Result.DuplicatedField = "Hash";
                                item.Result.DuplicatedGuid = duplicatedDocument.ToString();
                                SetChargingProcessInformation(true, objDocument, (int)isIssued, item);
                            }
                            // Invoices are checked only by hash here. They have no UUID check,
                            // unlike receipts and retentions.
                            if(item.Result.IsDuplicated == false) {
                                // Fresh key for the validation-result document. If IsDuplicated
                                // finds a validation result already tied to the document GUID,
                                // that existing GUID replaces it.
                                Guid documentKey = Guid.NewGuid();

                                DocumentValidationResult objValidationDoc = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, documentKey, item.Result);
                                
                                dynamic duplicatedValidation = objValidationDoc.IsDuplicated(objDocument.GuidDocument.ToString());
                                if (duplicatedValidation != Guid.Empty) {
                                    objValidationDoc.GuidDocument = duplicatedValidation;
                                }

                                // Strong WEB reference from the validation result to the document.
                                // The comment joins DateIssue, RFCIssuer, Number and Serial with
                                // single spaces, so an empty Serial leaves a trailing space.
                                DSLCommon.MetadataDocumentRef docRef = new DSLCommon.MetadataDocumentRef() {
                                    AggregationType = DSLCommon.MetadataDocumentRefAggregationType.StrongAssociation,
                                    ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.WEB,
                                    Guid = objDocument.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Comprobante " + item.Result.DateIssue + " " + item.Result.RFCIssuer + " " + item.Result.Number + " " + item.Result.Serial
                                };

                                // With Lucene the reference is attached to the validation object
                                // before its SetMetadata call at the end. Otherwise it is written
                                // straight away through ds using the validation document's GUID.
                                if(actualStorageName.Equals("Lucene"))
                                    objValidationDoc.AddReference(docRef);
                                else
                                    ds.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, objValidationDoc.GuidDocument.ToString(), docRef, 1);

                                if (isIssued == 1) {
                                    objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else {
                                    objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatus.ToString() });
                                }

                                // Called with false, marking a stored, non-duplicate item, after
                                // the status metadata and before the validation flag.
                                SetChargingProcessInformation(false, objDocument, (int)isIssued, item);

                                // Warnings count the same as errors. A result with one Warning and
                                // no Error is stored as Error, and only an empty or all-OK list
                                // gives OK.
                                if (item.Result.ValidationItemResult.Where(p => p.validationResult == TypeValidationResult.Error || p.validationResult == TypeValidationResult.Warning).Count() > 0)
                                    objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.Error.ToString() });
                                else
                                    objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.OK.ToString() });

                                // Only the file-name part is kept. For example, "uploads/a/f1.xml"
                                // is stored as "f1.xml".
                                objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentFilenameOrigin, ValueProperty = Path.GetFileName(item.FileName) });

                                // The document's metadata is written before the validation
                                // document's, in this branch and in the receipt and retention
                                // branches alike.
                                objDocument.SetMetadata(_tempFolder, false);

                                objValidationDoc.SetMetadata(_tempFolder);
                            }
                            break;


                        // Same flow as invoices, plus a second duplicate check by UUID when the
                        // hash check finds nothing.
                        case DSLCommon.MetadataType.Receipts: // Recibo de Nomina
                            doc = ValidationShema.fixCFDEnums(doc);

                            XmlDocument myDoc = new XmlDocument();
                            // The UUID lookup below runs on this fresh parse of the raw string
                            // strDoc.
                            myDoc.LoadXml(strDoc);

                            // The non-Lucene constructor here also receives _obSession.Guid, which
                            // the retention branch does not pass.
                            dynamic objDocumentReceipts = null;
                            if (actualStorageName.Equals("Lucene"))
                                objDocumentReceipts = new DigitalStorage.Documents.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), strDoc);
                            else
                                objDocumentReceipts = new StorageBaseEntities.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), _obSession.Guid, strDoc);
                                
                            objDocumentReceipts.SetDocumentBody();

                            // A hash match takes priority, and the UUID check runs only when it
                            // finds nothing.
                            Guid duplicatedReceipt = objDocumentReceipts.IsDuplicated(ref SHA256);
                            if (duplicatedReceipt != Guid.Empty) {
                                objDocumentReceipts.GuidDocument = duplicatedReceipt;
                                item.Result.IsDuplicated = true;
                                item.Result.DuplicatedGuid = duplicatedReceipt.ToString();
                                item.Result.DuplicatedField = "Hash";
                                item.Result.IsValid = false;
                                SetChargingProcessInformation(true, objDocumentReceipts, (int)isIssued, item);
                            }
                            else {
                                /** Validacion para la deteccion de timbres fiscales duplicados **/
                                string _UUID = string.Empty;

                                XmlNode nodoTFD = null;
                                // local-name() makes the path ignore namespaces. If the node
                                // exists but has no UUID attribute, Attributes["UUID"] is null and
                                // reading Value throws into the catch.
                                nodoTFD = myDoc.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");
                                if (nodoTFD != null) {
                                    _UUID = nodoTFD.Attributes["UUID"].Value;
                                }

                                // The first item with a UUID registers it with its own GUID. If
                                // items A and B both carry UUID X, A stores X→A, and B gets A's
                                // GUID and is marked duplicate on "UUID".
                                if (!String.IsNullOrEmpty(_UUID)) {
                                    if (TFD.ContainsKey(_UUID))
                                        TFD.TryGetValue(_UUID, out duplicatedReceipt);
                                    else
                                        TFD.Add(_UUID, new Guid(item.GuidDocument));
                                }

                                // If no earlier item in the batch matched, storage is asked by the
                                // "uuid" term. This also happens when _UUID is empty.
                                if (duplicatedReceipt == Guid.Empty) {
                                    duplicatedReceipt = objDocumentReceipts.IsDuplicatedByTerm("uuid", _UUID);
                                }

                                // A UUID duplicate records the UUID itself in DuplicatedValue,
                                // which hash duplicates do not.
                                if (duplicatedReceipt != Guid.Empty) {
                                    /** Se asigna el GUID previamente cargado al objeto actual**/
                                    objDocumentReceipts.GuidDocument = duplicatedReceipt;
                                    item.Result.IsDuplicated = true;
                                    item.Result.DuplicatedField = "UUID";
                                    item.Result.DuplicatedValue = _UUID;
                                    item.Result.DuplicatedGuid = duplicatedReceipt.ToString();
                                    item.Result.IsValid = false;
                                    SetChargingProcessInformation(true, objDocumentReceipts, (int)isIssued, item);
                                }
                            }

                            /** Validacion para la deteccion de registros duplicados **/
                            if (!item.Result.IsDuplicated) {
                                Guid documentKeyCFD = Guid.NewGuid();

                                // From here the steps mirror the invoice branch: validation
                                // result, reference, status, charging information, validation
                                // flag, file name, then metadata.
                                DocumentValidationResult objValidationDocCFD = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, documentKeyCFD, item.Result);
                                dynamic duplicatedValidation = objValidationDocCFD.IsDuplicated(objDocumentReceipts.GuidDocument.ToString());
                                if (duplicatedValidation != Guid.Empty) {
                                    objValidationDocCFD.GuidDocument = duplicatedValidation;
                                }

                                DSLCommon.MetadataDocumentRef docRefReceipts_HTML = new DSLCommon.MetadataDocumentRef() {
                                    AggregationType = DSLCommon.MetadataDocumentRefAggregationType.StrongAssociation,
                                    ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.WEB,
                                    Guid = objDocumentReceipts.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Comprobante " + item.Result.DateIssue + " " + item.Result.RFCIssuer + " " + item.Result.Number + " " + item.Result.Serial
                                };

                                if (actualStorageName.Equals("Lucene"))
                                    objValidationDocCFD.AddReference(docRefReceipts_HTML);
                                else
                                    ds.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, objValidationDocCFD.GuidDocument.ToString(), docRefReceipts_HTML, 1);

                                if (isIssued == 1) {
                                    objDocumentReceipts.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else {
                                    objDocumentReceipts.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatus.ToString() });
                                }
                                SetChargingProcessInformation(false, objDocumentReceipts, (int)isIssued, item);

                                if (item.Result.ValidationItemResult.Where(p => p.validationResult == TypeValidationResult.Error || p.validationResult == TypeValidationResult.Warning).Count() > 0)
                                    objDocumentReceipts.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.Error.ToString() });
                                else
                                    objDocumentReceipts.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.OK.ToString() });

                                objDocumentReceipts.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentFilenameOrigin, ValueProperty = Path.GetFileName(item.FileName) });

                                objDocumentReceipts.SetMetadata(_tempFolder, false);

                                objValidationDocCFD.SetMetadata(_tempFolder);
                            }
                            break;


                        // A certificate is stored only when both byte arrays are present.
                        // Otherwise the item passes through with no storage, no duplicate check
                        // and no charging information.
                        case DSLCommon.MetadataType.Certificate: // Certificado
                            if (item.ExtraDocument != null && item.Document != null) {
                                UTF8Encoding utf8EncodingObj = new UTF8Encoding();
                                // Document is saved as LlavePublica and ExtraDocument as
                                // LlavePrivada, each as Base64 of the raw bytes.
                                string llavePublica = Convert.ToBase64String(item.Document);
                                string llavePrivada = Convert.ToBase64String(item.ExtraDocument);

                                dynamic objCertificate = null;
                                if (actualStorageName.Equals("Lucene"))
                                    objCertificate = new DigitalStorage.Documents.DocumentCertificate(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), _obSession.ControlTagSaci.Rfc, new DSLCommon.Certificado() { LlavePrivada = llavePrivada, LlavePublica = llavePublica });
                                else
                                    objCertificate = new StorageBaseEntities.DocumentCertificate(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), _obSession.ControlTagSaci.Rfc, new DSLCommon.Certificado() { LlavePrivada = llavePrivada, LlavePublica = llavePublica });
                                // Certificates get no hash or UUID check, no validation-result
                                // document and no status metadata. They are stored with the
                                // session's Rfc.
                                objCertificate.SetMetadata(_tempFolder, false);
                            }

                            break;
                        // Unlike invoices and receipts, retentions are not passed through
                        // fixCFDEnums.
                        case DSLCommon.MetadataType.Retentions: // Retenciones
                            XmlDocument myDocRetenciones = new XmlDocument();
                            myDocRetenciones.LoadXml(strDoc);

                            dynamic objDocumentRetentions = null;
                            if (actualStorageName.Equals("Lucene"))
                                objDocumentRetentions = new DigitalStorage.Documents.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), strDoc);
                            else
                                objDocumentRetentions = new StorageBaseEntities.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), strDoc);
                            objDocumentRetentions.SetDocumentBody();

                            // Same hash-then-UUID sequence as receipts, but under the Retenciones
                            // root element.
                            Guid duplicatedRetention = objDocumentRetentions.IsDuplicated(ref SHA256);
                            if (duplicatedRetention != Guid.Empty) {
                                objDocumentRetentions.GuidDocument = duplicatedRetention;
                                item.Result.IsDuplicated = true;
                                item.Result.DuplicatedGuid = duplicatedRetention.ToString();
                                item.Result.DuplicatedField = "Hash";
                                item.Result.IsValid = false;
                                SetChargingProcessInformation(true, objDocumentRetentions, (int)isIssued, item);
                            }
                            else {
                                /** Validacion para la deteccion de timbres fiscales duplicados **/
                                string _UUID = string.Empty;

                                XmlNode nodoTFD = null;
                                // The node is queried twice. When it is absent, nodoTFD stays null
                                // and _UUID stays empty.
                                if (myDocRetenciones.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']") != null)
                                    nodoTFD = myDocRetenciones.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");

                                if (nodoTFD != null) {
                                    _UUID = nodoTFD.Attributes["UUID"].Value;
                                }

                                // Shares TFD with the receipt branch, so the first item of either
                                // type with a given UUID becomes the one that later items match.
                                if (!String.IsNullOrEmpty(_UUID)) {
                                    if (TFD.ContainsKey(_UUID))
                                        TFD.TryGetValue(_UUID, out duplicatedRetention);
                                    else
                                        TFD.Add(_UUID, new Guid(item.GuidDocument));
                                }

                                if (duplicatedRetention == Guid.Empty) {
                                    duplicatedRetention = objDocumentRetentions.IsDuplicatedByTerm("uuid", _UUID);
                                }

                                if (duplicatedRetention != Guid.Empty) {
                                    /** Se asigna el GUID previamente cargado al objeto actual**/
                                    objDocumentRetentions.GuidDocument = duplicatedRetention;
                                    item.Result.IsDuplicated = true;
                                    item.Result.DuplicatedField = "UUID";
                                    item.Result.DuplicatedValue = _UUID;
                                    item.Result.DuplicatedGuid = duplicatedRetention.ToString();
                                    item.Result.IsValid = false;
                                    SetChargingProcessInformation(true, objDocumentRetentions, (int)isIssued, item);
                                }
                            }

                            /** Validacion para la deteccion de registros duplicados **/
                            if (!item.Result.IsDuplicated) {
                                Guid documentKeyRetentions = Guid.NewGuid();

                                // Same validation-result and reference steps as the other
                                // branches, with a "Retención" comment text.
                                DocumentValidationResult objValidationDocRetentions = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, documentKeyRetentions, item.Result);
                                dynamic duplicatedValidation = objValidationDocRetentions.IsDuplicated(objDocumentRetentions.GuidDocument.ToString());
                                if (duplicatedValidation != Guid.Empty) {
                                    objValidationDocRetentions.GuidDocument = duplicatedValidation;
                                }

                                DSLCommon.MetadataDocumentRef docRefRetentions_HTML = new DSLCommon.MetadataDocumentRef() {
                                    AggregationType = DSLCommon.MetadataDocumentRefAggregationType.StrongAssociation,
                                    ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.WEB,
                                    Guid = objDocumentRetentions.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Retención " + item.Result.DateIssue + " " + item.Result.RFCIssuer + " " + item.Result.Number + " " + item.Result.Serial
                                };

                                if (actualStorageName.Equals("Lucene"))
                                    objValidationDocRetentions.AddReference(docRefRetentions_HTML);
                                else
                                    ds.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, objValidationDocRetentions.GuidDocument.ToString(), docRefRetentions_HTML, 1);

                                if (isIssued == 1) {
                                    objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else {
                                    objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentStatus, ValueProperty = metadataStatus.ToString() });
                                }
                                SetChargingProcessInformation(false, objDocumentRetentions, (int)isIssued, item);

                                if (item.Result.ValidationItemResult.Where(p => p.validationResult == TypeValidationResult.Error || p.validationResult == TypeValidationResult.Warning).Count() > 0)
                                    objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.Error.ToString() });
                                else
                                    objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.ValidationResult, ValueProperty = TypeValidationResult.OK.ToString() });

                                objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentFilenameOrigin, ValueProperty = Path.GetFileName(item.FileName) });

                                // Adds the retention key and its description as extra metadata on
                                // top of the common steps.
                                CFDStamp.Entities.RetencionesDescripciones objDesc = new CFDStamp.Entities.RetencionesDescripciones();
                                string desc = string.Empty;
                                string _CveRetenc = null;
                                // When the root has no CveRetenc attribute, no
                                // AdditionalInfoRetentions metadata is added.
                                if (myDocRetenciones.SelectSingleNode("/*[local-name()='Retenciones']/@CveRetenc") != null)
                                    _CveRetenc = myDocRetenciones.SelectSingleNode("/*[local-name()='Retenciones']/@CveRetenc").Value;
                                if (_CveRetenc != null) {
                                    // A key missing from _descripciones sets desc to null. The
                                    // concatenation then gives the key followed by one space, for
                                    // example "K ".
                                    objDesc._descripciones.TryGetValue(_CveRetenc, out desc);

                                    DSLCommon.AdditionalRetenciones temp = new DSLCommon.AdditionalRetenciones();
                                    temp.ClaveDescripcion = _CveRetenc + " " + desc;

                                    // Here ValueProperty receives an AdditionalRetenciones object
                                    // rather than a string.
                                    objDocumentRetentions.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.AdditionalInfoRetentions, ValueProperty = temp });
                                }

                                objDocumentRetentions.SetMetadata(_tempFolder, false);

                                objValidationDocRetentions.SetMetadata(_tempFolder);
                            }

                            break;
                    }
                }
                catch (Exception ex) {
                    // Only IsValid and the item list change. Other fields of Result, such as
                    // IsDuplicated, keep what was set before the exception. The message uses the
                    // inner exception's text when there is one.
                    item.Result.IsValid = false;
                    item.Result.ValidationItemResult = new List<ValidationItemResult>{
                            new ValidationItemResult(){ codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. "+ (ex.InnerException != null? ex.InnerException.Message : ex.Message), validationResult = TypeValidationResult.Error }
                        }.ToArray();
                    // Logged with the current method's name.
                    DSLCommon.DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                }
                // Runs after every CFD item, including failed ones, so the shared counter and
                // progress move by exactly one step per item.
                SetPercentageProgress(_totalToProcess, 40, 70, _processedDocuments, "Procesando"); 

            }
            // Runs only after the whole CFD loop, so each XML's final Result is already settled
            // when a PDF looks it up.
            foreach (var item in listValidateContabilidad) {
                _processedDocuments++;
                try {
                    string strDoc = System.Text.Encoding.UTF8.GetString(item.Document);
                    // Items filtered as XML_Other whose Result.documentType differs are still
                    // counted for progress but nothing is stored for them.
                    if (item.Result.documentType == DSLCommon.MetadataType.XML_Other) {
                        // The body is the Base64 text of the file serialized as an XML element,
                        // uncompressed. Size is the byte count as a decimal string.
                        string strDocSend = Convert.ToBase64String(item.Document);
                        DSLCommon.Document doc = new DSLCommon.Document();
                        doc.Body = DSLCommon.Serializer.GetXMLElement(DSLCommon.Serializer.SerializeObject<string>(strDocSend));
                        doc.Compressed = false;
                        doc.Size = item.Document.Length.ToString();
                        FileInfo fileInfo = new FileInfo(item.FileName);
                        // The extension is upper-cased with its dot removed, so "report.pdf" gives
                        // "PDF". Enum.IsDefined is case-sensitive, so only names defined in that
                        // exact form set Type; otherwise Type keeps its default.
                        if (Enum.IsDefined(typeof(DSLCommon.DocumentType), fileInfo.Extension.ToUpper().Replace(".", ""))) {
                            doc.Type = (DSLCommon.DocumentType)Enum.Parse(typeof(DSLCommon.DocumentType), fileInfo.Extension.ToUpper().Replace(".", ""), true);
                        }

                        dynamic objDocument = null;

                        if (actualStorageName.Equals("Lucene"))
                            objDocument = new DigitalStorage.Documents.DocumentOther(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), doc);
                        else
                            objDocument = new StorageBaseEntities.DocumentOther(_obSession.ControlTagSaci.GuidDSL, new Guid(item.GuidDocument), doc);
                        
                        objDocument.SetDocumentBody();

                        // Shares SHA256 with the CFD loop. A duplicate here does not set
                        // DuplicatedField or DuplicatedGuid.
                        dynamic duplicatedDocument = objDocument.IsDuplicated(ref SHA256);
                        if (duplicatedDocument != Guid.Empty) {
                            objDocument.GuidDocument = duplicatedDocument;
                            item.Result.IsDuplicated = true;
                            item.Result.IsValid = false;
                            SetChargingProcessInformation(true, objDocument, (int)isIssued, item);
                        }

                        // Tested through IsValid, which the duplicate branch above has just set to
                        // false.
                        if (item.Result.IsValid) {
                            // Si tiene XML vinculado
                            string refDocumentName = item.FileName.ToLower().Replace(".pdf", ".xml");
                            var existsDocumentXML_CFD = _listDocuments.Where(w => w.FileName.ToLower() == refDocumentName && (w.DocumentType == DSLCommon.MetadataType.Invoice || w.DocumentType == DSLCommon.MetadataType.Receipts || w.DocumentType == DSLCommon.MetadataType.Retentions)); // CFD
                            // Linking applies only when this file's own extension is ".pdf"; other
                            // files skip straight to storage.
                            if (existsDocumentXML_CFD.Count() > 0 && fileInfo.Extension.ToLower() == ".pdf") {

                                // Uses the first matching XML. If that XML failed or was marked
                                // duplicate in the first loop, the PDF is rejected instead of
                                // stored.
                                if (existsDocumentXML_CFD.First().Result.IsValid) {
                                    string comment = "PDF Comprobante " + existsDocumentXML_CFD.First().Result.DateIssue + " " + existsDocumentXML_CFD.First().Result.RFCIssuer + " " + existsDocumentXML_CFD.First().Result.Number + " " + existsDocumentXML_CFD.First().Result.Serial;
                                    // Both storage classes receive the reference through
                                    // AddReference on the object, unlike the validation references
                                    // in the first loop.
                                    objDocument.AddReference(new DSLCommon.MetadataDocumentRef() {
                                        AggregationType = DSLCommon.MetadataDocumentRefAggregationType.StrongAssociation,
                                        ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.WEB,
                                        Guid = existsDocumentXML_CFD.First().GuidDocument.ToString(),
                                        Comment = comment
                                    });
                                }
                                else {
                                    // The whole Result is replaced, so earlier findings are
                                    // dropped. Progress is reported here because continue skips
                                    // the call at the end of the loop body.
                                    item.Result = new ValidationResult();
                                    item.Result.ValidationItemResult = new List<ValidationItemResult>{
                                        new ValidationItemResult(){
                                            codeValidation = "99", descriptionValidation = "No es posible cargar el documento. El comprobante referenciado no es Valido.", validationResult = TypeValidationResult.Error
                                        }
                                    }.ToArray();
                                    item.Result.IsValid = false;
                                    item.Result.IsDuplicated = false;
                                    SetPercentageProgress(_totalToProcess, 40, 70, _processedDocuments, "Procesando");
                                    continue;
                                }
                            }

                            // Non-CFD files get only the origin name and charging information,
                            // with no status or validation-result metadata.
                            objDocument.SetMetadataApp(new DSLCommon.MetadataAppParam() { AppType = DSLCommon.MetadataAppType.DocumentFilenameOrigin, ValueProperty = Path.GetFileName(item.FileName) });
                            SetChargingProcessInformation(false, objDocument, (int)isIssued, item);

                            // Called with the folder alone, unlike the two-argument calls in the
                            // first loop.
                            objDocument.SetMetadata(_tempFolder);
                        }

                    }
                }
                catch (Exception ex) {
                    // Unlike the first loop's catch, this replaces the whole Result, so any
                    // duplicate information recorded before the exception is lost.
                    item.Result = new ValidationResult();
                    item.Result.IsValid = false;
                    item.Result.ValidationItemResult = new List<ValidationItemResult>{
                            new ValidationItemResult(){ codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. "+ (ex.InnerException != null? ex.InnerException.Message : ex.Message), validationResult = TypeValidationResult.Error }
                        }.ToArray();
                    DSLCommon.DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                }
                // Reached for each file except those rejected at the linked-XML check, which
                // report progress themselves before continuing.
                SetPercentageProgress(_totalToProcess, 40, 70, _processedDocuments, "Procesando");
            }


        }
    }
}
