/*
 * Writes charging-process metadata (responsible user, process, reference and notes) from the
 * _metaDataChargingProcess field onto an uploaded document, and records which fields were touched
 * in validationDoc.MetaDataModifiedStrings. SetChargingProcessInformation picks the path from the
 * emission flag, the duplicate flag and the storage name. For "Lucene" storage,
 * SetValuesProcessInformation fills only fields the document leaves empty. For other storage, all
 * four values are written directly and SetValuesProcessInformationGenericStorage builds the
 * summary. SaveDocuments indexes the temp folder under the session's index, and
 * SetPercentageProgress maps a running count onto a percentage sub-range for the queue's progress.
 */
using System;
using System.Collections.Generic;
using DigitalStorage;
using System.Reflection;
using DSLCommon;
using DigitalStorage.Documents;
using SaciEntities.Sessions.Etc;
using System.Xml.Serialization;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.Data;
using CFDStamp.Utilities;
using CFDStamp.Implement.Validation;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace CFDStamp.Implement
{
    public partial class FileUploadProvider
    {
        public void SetChargingProcessInformation(bool isDuplicated, dynamic doc, int isEmitted, ValidationDocument validationDoc)
        {
            var storages = new DigitalStorage.DigitalStorage();
            // The storage name is only compared with "Lucene"; any other name takes the
            // generic-storage branches.
            var folderName = StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
            dynamic processedDoc = doc;
            // When isEmitted is 1, the method returns without touching metadata or the summary.
            if (isEmitted != 1)
            {
                if (isDuplicated)
                {
                    if (folderName.Equals("Lucene"))
                    {
                        // For a duplicate, the incoming doc is replaced by metadata loaded by
                        // GuidDocument, so the empty-field checks run against what is already
                        // stored rather than against the new upload.
                        processedDoc = new DocumentMetaData(doc.GuidDocument, _obSession.ControlTagSaci.GuidDSL);
                        processedDoc.GetMetadata();
                        SetValuesProcessInformation(processedDoc, validationDoc);
                        // Stored metadata is persisted only when the summary string is non-empty,
                        // which SetValuesProcessInformation sets when it fills at least one field.
                        if (validationDoc.MetaDataModifiedStrings != null && validationDoc.MetaDataModifiedStrings != "")
                            processedDoc.SetMetadata();
                        return;
                    }
                    else
                    {
                        // In generic storage, all four values are written unconditionally and
                        // overwrite whatever the document held, even when a value is an empty
                        // string.
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ResponsibleUserApp, ValueProperty = _metaDataChargingProcess.Responsable });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Process, ValueProperty = _metaDataChargingProcess.Proceso });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ReferenceApp, ValueProperty = _metaDataChargingProcess.Referencia });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NotesApp, ValueProperty = _metaDataChargingProcess.Observaciones });
                        // The summary lists only the non-empty values, even though all four were
                        // written above.
                        SetValuesProcessInformationGenericStorage(validationDoc);
                    }
                }
                else
                {
                    if (folderName.Equals("Lucene"))
                    {
                        // For a new document in Lucene storage, empty fields are filled on the
                        // passed document and no SetMetadata call is made here.
                        SetValuesProcessInformation(processedDoc, validationDoc);
                        return;
                    }
                    else
                    {
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ResponsibleUserApp, ValueProperty = _metaDataChargingProcess.Responsable });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Process, ValueProperty = _metaDataChargingProcess.Proceso });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ReferenceApp, ValueProperty = _metaDataChargingProcess.Referencia });
                        processedDoc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NotesApp, ValueProperty = _metaDataChargingProcess.Observaciones });
                        SetValuesProcessInformationGenericStorage(validationDoc);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the summary without inspecting the document: a field is listed whenever its value
        /// in _metaDataChargingProcess differs from the empty string.
        /// </summary>
        public void SetValuesProcessInformationGenericStorage(ValidationDocument validationDoc)
        {
            List<String> modifiedFields = new List<String>();
            if (_metaDataChargingProcess != null && _metaDataChargingProcess.Referencia != "")
            {
                modifiedFields.Add("Referencia");
            }
            if (_metaDataChargingProcess != null && _metaDataChargingProcess.Observaciones != "")
            {
                modifiedFields.Add("Observaciones");
            }
            if (_metaDataChargingProcess != null && _metaDataChargingProcess.Responsable != "")
            {
                modifiedFields.Add("Responsable");
            }
            if (_metaDataChargingProcess != null && _metaDataChargingProcess.Proceso != "")
            {
                modifiedFields.Add("Proceso");
            }
            // With no listed fields, MetaDataModifiedStrings keeps whatever value it already had.
            if (modifiedFields.Count > 0)
            {
                validationDoc.MetaDataModifiedStrings = "Se actualizaron los datos de: ";
                // Example: Referencia "R1", Proceso "P" and the others empty gives "Se
                // actualizaron los datos de: Referencia, Proceso". The order is always Referencia,
                // Observaciones, Responsable, Proceso.
                validationDoc.MetaDataModifiedStrings += String.Join(", ", modifiedFields);
            }
        }

        /// <summary>
        /// Reads the four current values first, then fills a field only when the document has no
        /// value for it and the charging process has a non-empty one, so existing values are never
        /// overwritten.
        /// </summary>
        public void SetValuesProcessInformation(MetadataDocument doc, ValidationDocument validationDoc)
        {
            //DSLCommon.ReferenceApp
            var app = doc.GetMetadataApp<ReferenceApp>(MetadataAppType.ReferenceApp);
            //DSLCommon.NotesApp
            var appNote = doc.GetMetadataApp<NotesApp>(MetadataAppType.NotesApp);
            //DSLCommon.UserResponsibleApp
            var appResp = doc.GetMetadataApp<UserResponsibleApp>(MetadataAppType.ResponsibleUserApp);
            //DSLCommon.ProcessApp
            var appProc = doc.GetMetadataApp<ProcessApp>(MetadataAppType.Process);
            List<String> modifiedFields = new List<String>();
            // A missing app, a null value and an empty string all count as empty.
            if (app == null || app.Value == null || app.Value == "")
            {
                if (_metaDataChargingProcess != null && _metaDataChargingProcess.Referencia != "")
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Referencia, MetadataAppType.ReferenceApp, doc);
                    modifiedFields.Add("Referencia");
                }
            }
            if (appNote == null || appNote.Value == null || appNote.Value == "")
            {
                if (_metaDataChargingProcess != null && _metaDataChargingProcess.Observaciones != "")
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Observaciones, MetadataAppType.NotesApp, doc);
                    modifiedFields.Add("Observaciones");
                }
            }
            if (appResp == null || appResp.Value == null || appResp.Value == "")
            {
                if (_metaDataChargingProcess != null && _metaDataChargingProcess.Responsable != "")
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Responsable, MetadataAppType.ResponsibleUserApp, doc);
                    modifiedFields.Add("Responsable");
                }
            }
            if (appProc == null || appProc.Value == null || appProc.Value == "")
            {
                if (_metaDataChargingProcess != null && _metaDataChargingProcess.Proceso != "")
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Proceso, MetadataAppType.Process, doc);
                    modifiedFields.Add("Proceso");
                }
            }
            // Only fields actually written appear in the summary; when nothing was written, the
            // existing string is left as it was.
            if (modifiedFields.Count > 0)
            {
                validationDoc.MetaDataModifiedStrings = "Se actualizaron los datos de: ";
                validationDoc.MetaDataModifiedStrings += String.Join(", ", modifiedFields);
            }
        }

        /// <summary>
        /// Writes a single metadata app value; the four field writes in SetValuesProcessInformation
        /// go through this call.
        /// </summary>
        public void ModifyMetadataProcessInformation(String value, MetadataAppType type, MetadataDocument doc)
        {
            doc.SetMetadataApp(new MetadataAppParam
            {
                AppType = type, //DSLCommon.MetadataAppType.{APP}
                ValueProperty = value
            });
        }

        /// <summary>
        /// Stores the values that every other method in this file reads through
        /// _metaDataChargingProcess.
        /// </summary>
        public void setMetadataChargingProcess(MetadataChargingProcess metaData)
        {
            _metaDataChargingProcess = metaData;
        }

        public void SaveDocuments()
        {
            DigitalStorage.DigitalStorage storages = new DigitalStorage.DigitalStorage();
            // The worker receives its arguments by key: the index is named after the session's
            // GuidDSL, and the directory is the provider's temp folder.
            var formalData = new Dictionary<string, object>();
            formalData.Add("indexName", this._obSession.ControlTagSaci.GuidDSL);
            formalData.Add("directoryPath", this._tempFolder);
            ((IDigitalStorage)storages).IndexDirectory_worker(formalData);
        }

        /// <summary>
        /// Actualiza el % de avance según el proceso y valor
        /// </summary>
        /// <param name="total">El número de elementos total en el análisis</param>
        /// <param name="from">El porcentaje inicial para este rango</param>
        /// <param name="to">El porcentaje final para este rango</param>
        /// <param name="acumulated">El valor acumulado en el proceso para obtener el avance</param>
        /// <param name="title">El titulo de lo que está procesando</param>
        private void SetPercentageProgress(int total, int from, int to, int acumulated, string title)
        {
            try
            {
                // Width of the percentage band this step covers; a zero or negative width skips
                // the update entirely.
                var toProcess = to - from;
                if (toProcess > 0)
                {
                    var progressProcess = default(decimal);
                    // Example: total 50, from 20, to 60 gives 40 / 50 = 0.8 points per item; with
                    // acumulated 25, progress is 20 + 0.8 × 25 = 40.
                    var progressCalc = ((decimal)toProcess / (decimal)total);
                    progressProcess = (from + (progressCalc * acumulated));
                    // Midpoints round up in magnitude, so 40.5 reports 41.
                    progressProcess = Math.Round(progressProcess, MidpointRounding.AwayFromZero);
                    // Clamps to the band's end so an acumulated count above total cannot report
                    // past to.
                    if (progressProcess > to)
                        progressProcess = to;
                    ProgressProvider.UpdateStatus(this._guidQueue, StatusQueue.Working, title, (int) progressProcess);
                }
            }
            catch (Exception ex)
            {
                // Errors, including DivideByZeroException from a total of 0, are logged and
                // swallowed, so a progress failure never stops the process.
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
