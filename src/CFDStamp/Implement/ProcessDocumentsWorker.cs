/*
 * Runs one polling loop per application id that reads queue-table rows and moves each document
 * through numbered Estado values by calling PSRDD. The upload and validation step moves Estado 0
 * to 1, 3, 4 or back to 0. Rows in 1 or 2 take whatever status PSRDD reports. Rows in 3 download
 * the acknowledgment and PDF files, stamp the ADD, and pass through 10, 11 and 12 to 101. The
 * constructor starts WorkerActivity on its own Task, which marks rows as taken with BandProceso
 * "1" and hands them to processStatusRow or processReceivedDocuments on further tasks, taking and
 * releasing upload or download slots through ProcessDocumentsWorkerMonitor. Failures go through
 * processException or ProcessError, which write an error code and a retryable Estado 0 or the
 * error Estado 4 back to the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using CFDStamp.DoctoDigital;
using DSLCommon;
using DSLCommon.semaphore;
using PSRDD.Client.Public;
using PSRDD.Client.Public.BrokerService;
using SaciEntities;
using Sessions = SaciEntities.Sessions;
using SessionType = SaciEntities.Sessions.Type;
using exLog = System.Diagnostics.Debug;

namespace CFDStamp.Implement
{
	/// <summary>
	/// Clase que se encarga de sopoertar el ciclo de vida del hilo de procesamiento de documentos
	/// </summary>
	internal class ProcessDocumentsWorker
	{
		/// <summary>
		/// Administrador de comunicaciones con la base de datos
		/// </summary>
		private BDSession dbManager;
		/// <summary>
		/// Propiedad que clasifica el worker por ApplicationID
		/// </summary>
		public string application;
		/// <summary>
		/// Proceso que realiza el trabajo
		/// </summary>
		public Task task;
		#region MetodosPublicos

		/// <summary>
		/// Constructor de la clase ProcessDocumentsWorker
		/// </summary>
		/// <param name="applicationId">Identificador de la aplicación</param>
		public ProcessDocumentsWorker(string applicationId)
		{
			// The application id is stored first because the database session below is built with
			// it.
			this.application = applicationId;
			// The session must exist before the task starts, because WorkerActivity uses dbManager
			// at once to reset and query the queue table.
			this.dbManager = new BDSession (new TblQueue(), this.application);
			// The task is built first and started only afterwards, so the task field is already
			// assigned when WorkerActivity reads actualWorker.task.IsFaulted in its loop
			// condition.
			task = new Task(() =>
			{
				// The worker passes itself in, so every helper reaches dbManager and task through
				// the same instance.
				WorkerActivity(this);
			});
			// From here on the polling loop runs in the background until it leaves its loop or
			// throws.
			task.Start();
		}

		/// <summary>
        /// Procesa los errores en cuanto a la recepción de los documentos procesados por el STPPSRDD
		/// </summary>
        /// <param name="actualWorker">Objeto del hilo de procesamiento actualmente en ejecución</param>
        /// <param name="lTable">Objeto de la tabla de comunicación del DPIVA con el STPPSRDD</param>
        /// <param name="idDoc">IdDocumento de la aplicación</param>
        /// <param name="error">Código de error en cuestión</param>
        /// <param name="errorDescription">Descripción del error</param>
        private void ProcessError(ProcessDocumentsWorker actualWorker, TblQueue lTable, string idDoc, int error, string errorDescription)
        {
            // An error code of 0 means there is nothing to record, and the row is left untouched.
            if(error != 0)
            {
                // The filter carries only IdDocAPP, so the update below targets the row of this
                // application document.
                TblQueue lPrimaryKeyFilter = new TblQueue();
                lPrimaryKeyFilter.IdDocAPP.Valor = idDoc;

                // These codes send the row back to Estado "0" with BandProceso "0" and CodError
                // "0", so the next pass of WorkerActivity dispatches it again. For example, error
                // 604 is retried, while error 2110 lands in Estado "4".
                if (error == 2199 ||
                error == 603 ||
                error == 604 ||
                error == 605 ||
                error == 12210)
                {
                    // lTable is usually the same object as the row being processed, so these
                    // values also stay in that object for any later update the caller makes.
                    lTable.BandProceso.Valor = "0";
                    lTable.Estado.Valor = "0";
                    lTable.CodError.Valor = "0";
                    lTable.DescError.Valor = errorDescription;
                }
                else
                {
                    // The test is case-insensitive because both sides are upper-cased. For
                    // example, a message such as "invalid uri" is reported as code 2111 with the
                    // fixed connection text.
                    if(errorDescription.ToUpper().Contains("MULTIPART/RELATED") || errorDescription.ToUpper().Contains("URI"))
                    {
                        lTable.CodError.Valor = "2111";
                        lTable.DescError.Valor = "No es posible conectarse a PCRDD favor de revisar la configuración en el administrador de documentos digitales y/o el servicio de internet";
                    }
                    else
                    {
                        lTable.CodError.Valor = error.ToString();
                        lTable.DescError.Valor = errorDescription;
                    }

                    WorkerLog.WorkerLogger("IdDocument: " + lTable.IdDocAPP.Valor + "ValidateUpload: El documneto tiene error en PCRDD. " + errorDescription, lTable.IdEmpresa.Valor, "------------------processStatusRow------------------");

                    // A non-retryable error marks the row as taken ("1") with Estado "4", which
                    // WorkerActivity treats as a final state.
                    lTable.BandProceso.Valor = "1";
                    lTable.Estado.Valor = "4";//Error al timbrar el documento
                    
                }

                //Actualizamos la tabla de comunicación con el error
                actualWorker.dbManager.ActualizaRegistro(lTable, lPrimaryKeyFilter);
            }
        }

		/// <summary>
		/// procesa el estatus del registro activo
		/// </summary>
		/// <param name="actualWorker">Hilo actual</param>
		/// <param name="activeRow">Fila a procesar</param>
        /// <param name="primaryKeyFilter">Filtro de llave primaria del registro</param>
		private void processStatusRow(ProcessDocumentsWorker actualWorker, TblQueue activeRow, TblQueue primaryKeyFilter)
		{

		    // The log file is named after the company id in IdEmpresa, so each company gets its
		    // own log.
		    WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " ValidateUpload: Valida el estado del documento en el PCRDD.", activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");

            // ValidateUpload decides the branch below from the document hash and the signer data.
            // The int.Parse call throws on a non-numeric TipoDoctoPSRDD, which faults the task and
            // routes the row to processException.
            ValidateUploadResult validateUploadResult = PSRDDInterface.ValidateUpload(
                        activeRow.HashDocto.Valor,
			        activeRow.RFC.Valor,
                        int.Parse(activeRow.TipoDoctoPSRDD.Valor),
                        activeRow.NumSerie.Valor,
			        activeRow.SitCodigo.Valor,
                        activeRow.ActCodigo.Valor
			        );


            // Any ResultType not listed leaves the row's fields as they were and only triggers the
            // final update and slot release.
            switch (validateUploadResult.ResultType)
            {
                // PSRDD does not yet have the file, so it is uploaded with the token returned by
                // the validation.
                case ResultType.RequestFile: //PSRDD solicita la carga del archivo
                    {
                        WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " UploadFile: Sube el archivo al PCRDD.", activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");

                        PSRDD.Client.Public.FileSharingService.UploadFileSharingResult uploadFileSharingResult = PSRDDInterface.UploadFile(activeRow.IdEmpresa.Valor.ToString(),
                            activeRow.IdDocAPP.Valor,
                            validateUploadResult.TokenValidation,
                            activeRow.RFC.Valor,
                            activeRow.NumSerie.Valor,
                            activeRow.VerCodigo.Valor
                            );
                        // An empty Guid means the upload gave no document id. In that case Estado
                        // and BandProceso keep the values the caller set.
                        Guid idDocPSRDD = uploadFileSharingResult.DocumentID;

                        //Si IdDocPSRDD tiene un valor
                        if (idDocPSRDD != Guid.Empty)
                        {
                            // Estado "1" puts the row into the status-polling branch of
                            // WorkerActivity, which collects IdDocPSRDD for the batched status
                            // query.
                            activeRow.BandProceso.Valor = "0";
                            activeRow.Estado.Valor = "1"; //Sube el archivo al PSRDD

                            activeRow.NoOperacion.Valor = validateUploadResult.OperationNumber;
                            activeRow.IdDocPSRDD.Valor = idDocPSRDD.ToString();

                            WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " FileUploadSuccess: Se subio el archivo con exito. IDDocPCRDD : " + activeRow.IdDocPSRDD.Valor, activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");
                        }

                        // This check runs after the success branch, so a returned error forces
                        // Estado "4" even when a document id was also set. BandProceso stays at
                        // the "1" the caller wrote.
                        if (uploadFileSharingResult.ErrorContent != null)
                        {
                            activeRow.CodError.Valor = uploadFileSharingResult.ErrorContent.Code.ToString();
                            activeRow.DescError.Valor = uploadFileSharingResult.ErrorContent.Message;
                            activeRow.Estado.Valor = "4";
                            WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " FileUploadFail: Hubo error al subir el archivo: " + uploadFileSharingResult.ErrorContent, activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");
                        }
                    }//Fin Case RequestFile
                    break;
                // PSRDD already holds the file, so its id and operation number are stored and only
                // the enqueue call is needed.
                case ResultType.EnqueueRequest: //El archivo ya esta en STP
                    {
                        activeRow.IdDocPSRDD.Valor = validateUploadResult.DocumentID.ToString();
                        activeRow.NoOperacion.Valor = validateUploadResult.OperationNumber;
//Si el archivo ya esta en PSRDD solo se encola para su procesamiento
                        WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " EnqueueDocument: Encola el documento en PCRDD para su timbrado. ", activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");

                        // new Guid throws FormatException if the id just written is not a GUID
                        // string, which faults the task.
                        QueueDocumentResult queueDocumentResult = PSRDDInterface.EnqueueDocument(new Guid(activeRow.IdDocPSRDD.Valor),
			            activeRow.RFC.Valor,
                            int.Parse(activeRow.TipoDoctoPSRDD.Valor),
                            activeRow.NumSerie.Valor,
			            activeRow.SitCodigo.Valor,
                            activeRow.ActCodigo.Valor);

                        if (queueDocumentResult.ErrorContent != null)
                        {
                            WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " EnqueueDocument: Hubó error en el encolamiento. " + queueDocumentResult.ErrorContent.Message, activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");
                            //Problemas del encolamiento
                            activeRow.BandProceso.Valor = "1";
                            activeRow.CodError.Valor = queueDocumentResult.ErrorContent.Code.ToString();
                            activeRow.DescError.Valor = queueDocumentResult.ErrorContent.Message;
                            activeRow.Estado.Valor = "4";
                        }
                        else
                        {
                            WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " EnqueueDocument: Encoló el documento en PCRDD con exito. ", activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");

                            // On success the row gets the same state as a fresh upload, Estado
                            // "1", and waits for status polling.
                            activeRow.BandProceso.Valor = "0";
                            activeRow.Estado.Valor = "1"; //Sube el archivo al PSRDD
                        }
                    }//Fin Case EnqueueRequest
                    break;
                // The document is already stamped, so Estado "3" sends it straight to the download
                // branch on the next pass.
                case ResultType.DocSended: //El archivo ya fue procesado en PSRDD
                    {
                        WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " ValidateUpload: El documento ya fue procesado por PCRDD", activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");

                        activeRow.IdDocPSRDD.Valor = validateUploadResult.DocumentID.ToString();
                        activeRow.BandProceso.Valor = "0";
                        activeRow.Estado.Valor = "3";
                        activeRow.NoOperacion.Valor = validateUploadResult.OperationNumber;
                    }//Fin Case DocSended
                    break;
                // Both cases fall through to the same handling.
                case ResultType.DocProcessBeforeError: //Documento procesado antes del error
                case ResultType.DocError: //Hubo error al validar el archivo
                    {
                        // The row object itself is passed as lTable, so ProcessError's Estado,
                        // BandProceso and error fields are written to the database there and again
                        // by the update after the switch.
                        ProcessError(actualWorker, activeRow, activeRow.IdDocAPP.Valor, validateUploadResult.ErrorContent.Code, validateUploadResult.ErrorContent.Message);

                        WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " ValidateUpload: El documento tiene el siguiente error cod: " + validateUploadResult.ErrorContent.Code.ToString() + " descripción: " + validateUploadResult.ErrorContent.Message, activeRow.IdEmpresa.Valor, "------------------processStatusRow------------------");
                    }//Fin Case DocError || DocProcessBeforeError
                    break;
            }//Fin Switch

			//Actualizamos el estatus del registro en base de datos
			actualWorker.dbManager.ActualizaRegistro(activeRow, primaryKeyFilter);
            // On normal completion the upload slot taken in WorkerActivity is released here. When
            // this method throws, the OnlyOnFaulted continuation releases it instead.
            ProcessDocumentsWorkerMonitor.ReleaseStreamUpload();



        }//Fin processStatusRow

		/// <summary>
		/// Obtenes las excepciones generadas por el hilo de ejecución
		/// </summary>
		/// <param name="actualWorker">Hilo actual</param>
		/// <param name="t">Excepción resultante del hilo</param>
		/// <param name="activeRow">Registro que contiene los parámetros de esta ejecución</param>
		private void processException(ProcessDocumentsWorker actualWorker, Task t, TblQueue activeRow)
		{
			// 2110 is the code used when no inner exception matches a known connection failure.
			int errorcode = 2110;
            // t.Exception is set because this runs only from OnlyOnFaulted continuations. Flatten
            // unwraps nested AggregateExceptions so the type checks below see the real exceptions.
            AggregateException aggregateException = t.Exception.Flatten();
            int hasErrors = 0;
            string innerErrorMessages = "";
		
            foreach (var exception in aggregateException.InnerExceptions)
			{
                DSLErrorHandler.WriteError(exception, MethodBase.GetCurrentMethod().Name);
				hasErrors = 1;

                // Messages accumulate in order, and a later known failure replaces all text
                // gathered so far. For example, with [TimeoutException, IOException] the result is
                // code 2112 with the timeout text followed by the IOException message and a line
                // break.
                innerErrorMessages += exception.Message + "\r\n";

				// With several matching exceptions, the last one decides the code.
				if(exception is EndpointNotFoundException || exception is NullReferenceException)
				{
                    errorcode = 2111;
                    innerErrorMessages = "No es posible conectarse a PCRDD favor de revisar la configuración en el administrador de documentos digitales y/o el servicio de internet";
				}
								
				if(exception is TimeoutException)
				{
					errorcode = 2112;
                    innerErrorMessages = "El Servidor de PCRDD no responde favor de revisar la configuración en el administrador de documentos digitales";
				}
			}

			if (hasErrors != 0)
			{
                // Any of 2110, 2111 or 2112 is outside ProcessError's retry list, so a faulted
                // task always ends in Estado "4".
                ProcessError(actualWorker, activeRow, activeRow.IdDocAPP.Valor, errorcode, innerErrorMessages);
			}
        }//Fin processException

		/// <summary>
		/// Recupera los documentos procesados y los guarda en el ADD
		/// </summary>
		/// <param name="actualWorker">Hilo actual</param>
		/// <param name="activeRow">Fila a procesar</param>
		/// <param name="primaryKeyFilter">Filtro de llave primaria del registro</param>
		private void processReceivedDocuments(ProcessDocumentsWorker actualWorker, TblQueue activeRow, TblQueue primaryKeyFilter)
		{
            // Called with the company id before any document content is read.
            ProviderLock.canProcessExclusive(activeRow.IdEmpresa.Valor, ProviderProcess.StampGetDocuments);
			WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: El documento: " + activeRow.IdDocPSRDD.Valor + " No. Operación: " + activeRow.NoOperacion.Valor + " ya fue procesado.", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
			// Both ids must be GUID strings. Otherwise new Guid throws and the row goes to the
			// fault continuation.
			var id = new Guid(activeRow.IdEmpresa.Valor.ToString());
			var idDocAPP = new Guid(activeRow.IdDocAPP.Valor);

            // The stored XML of the document is read back and wrapped so that its signer
            // certificate and catalog values can be extracted.
            string xmlDoc = DoctoDigitalUtils.GetDocumentContents(id, idDocAPP, MetadataType.DigitalDocument, SessionType.INTERNAL, activeRow.RFC.Valor);
            DoctoDigitalBase dd = DoctoDigitalFactory.CreateDoctoDigital(id, MetadataType.DigitalDocument, idDocAPP, xmlDoc, SessionType.INTERNAL, activeRow.RFC.Valor);

            string digitalSATSignature = string.Empty;
            string AckwnoledgeXML = string.Empty;
            string AckwnoledgePDF = string.Empty;
            string DPIVAPDF = string.Empty;
            // This value is kept as the acknowledgment type whenever the AcknowledgeOpinion step
            // does not run.
            MetadataEstatus typeDocAck = MetadataEstatus.Timbrado_Sin_Acuse_posdatado;//Se inicializa el tipo del documento en esta variable
            string catalogsValue = string.Empty;

            string nombreArchAcuse = "";

			//Obtenemos los datos del certificado del firmante
			SignatureInfo si = DoctoDigitalUtils.GetDocumentSignature(dd);

            catalogsValue = DoctoDigitalUtils.getCatalogsValue(xmlDoc);

			WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Obtiene los tipos de documentos a descargar. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");

			//Obtenemos la lista de los tipos de archivo generados por el timbrado
			AcknowledgeTypeDocument[] doc_types =  PSRDDInterface.GetDocumentsToDownload(TypeDocumentParam.All);
			// length is the number of document types that must all report Ready before downloading
			// starts.
			int length = doc_types.Length;
            DocINFORequestParams infoRequestParams = new DocINFORequestParams();
			infoRequestParams.RFC = activeRow.RFC.Valor.ToString();
			// The operation number from PSRDD serves as the token for the status query.
			infoRequestParams.TokenGuid = activeRow.NoOperacion.Valor.ToString();

            int ended = 0;
            activeRow.Estado.Valor = "3";//Lo obtenido en una ejecución interrumpida no se conserva: se obtiene de nuevo
            WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Valida que ya esten todos los documentos en PCRDD. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
			// Each round counts Ready results. If the count is not exactly length, it resets to 0
			// and waits 10 s. For example, with 3 types and 2 Ready, ended goes back to 0. The 10
			// s sleep also runs once after the round that succeeds.
			while ( ended < length) 
			{
				foreach(var result in PSRDDInterface.GetDocumentsStatus(infoRequestParams).InfoResult )
                {
					if(result.Status == Status.Ready )
					    ended ++;
				}
                if (ended != length)
                    ended = 0;

				Thread.Sleep(10000);
			}
			WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Listos los documentos en PCRDD. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
			//Al terminar obtenemos todos los archivos por separado
			foreach(var doc_type in doc_types)
			{
                // The steps form a chain through Estado: "3" → "10" → "11" → "12". Each case runs
                // only if the previous one has run, so the chain completes only when doc_types
                // lists the opinion acknowledgment, then the acknowledgment PDF, then the DPIVA
                // PDF.
                switch (doc_type)
				{
                    case AcknowledgeTypeDocument.AcknowledgeOpinion:
						if(activeRow.Estado.Valor == "3")
						{
                            AcknowledgeResult acknowledgeResult = PSRDDInterface.GetXmlAcknowledge(activeRow.NoOperacion.Valor, activeRow.RFC.Valor, si.certificate, si.signature);
                            // The acknowledgment status sets both the metadata type given to
                            // StampDocument and StatusAck ("4" correct, "5" erroneous).
                            if (acknowledgeResult.Status)
                            {
                                typeDocAck = MetadataEstatus.AcuseRecepcion_Correcto;
                                activeRow.StatusAck.Valor = "4";
                            }
                            else
                            {
                                typeDocAck = MetadataEstatus.AcuseRecepcion_Erroneo;
                                activeRow.StatusAck.Valor = "5";
                            }
						    digitalSATSignature = acknowledgeResult.DigitalSATSignature;
						    AckwnoledgeXML = acknowledgeResult.AckwnoledgeXML;
						    activeRow.Estado.Valor = "10";//Obtiene el sello del DPIVA y el XML del Acuse
						    // Each step is persisted right away, so the row shows how far the
						    // download got.
						    actualWorker.dbManager.ActualizaRegistro(activeRow, primaryKeyFilter);
						    WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Obtuvo el sello del DPIVA y XML del Acuse. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");

                            //Obtención del Nombre del archivo de acuse
                            AcusePACSRDD acusePacSrdd = new AcusePACSRDD();
                            MetadataAppParam metadataAppParam = new MetadataAppParam();
                            // The acknowledgment XML is deserialized only to read the file name
                            // from the NombreArch attribute of its first element. If that block is
                            // not entered, nombreArchAcuse stays "".
                            acusePacSrdd = Serializer.DeserializeObject<AcusePACSRDD>(AckwnoledgeXML);

                            if (((AcuseDoctoDigital)acusePacSrdd.Item).AcuseTipoDoctoDigital.Any[0].GetAttribute("NombreArch").ToString() != string.Empty ||
                                ((AcuseDoctoDigital)acusePacSrdd.Item).AcuseTipoDoctoDigital.Any[0].GetAttribute("NombreArch") != null)
                            {
                                nombreArchAcuse = ((AcuseDoctoDigital)acusePacSrdd.Item).AcuseTipoDoctoDigital.Any[0].GetAttribute("NombreArch").ToString();
                            }
						}					
					break;
					case AcknowledgeTypeDocument.AcknowledgePDF:
						if(activeRow.Estado.Valor == "10")
						{
						    // Runs only after the XML acknowledgment step, because it needs Estado
						    // "10".
						    AckwnoledgePDF = PSRDDInterface.GetPdfAcknowledge(activeRow.NoOperacion.Valor, activeRow.RFC.Valor,  si.certificate, si.signature);
						    WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Obtiene el PDF del Acuse. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
						    activeRow.Estado.Valor = "11";//Obtiene el PDF del ACUSE
						    actualWorker.dbManager.ActualizaRegistro(activeRow, primaryKeyFilter);
						}
					break;
					case AcknowledgeTypeDocument.DPIVAPDF:
						if(activeRow.Estado.Valor == "11")
						{
							// Runs only after the acknowledgment PDF step, because it needs Estado
							// "11".
							DPIVAPDF = PSRDDInterface.getPDFDPIVA(activeRow.NoOperacion.Valor, activeRow.RFC.Valor,  si.certificate, si.signature);
							WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " GetDocuments: Obtiene el PDF del DPIVA. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
							activeRow.Estado.Valor = "12";//Obtiene el PDF DPIVA
							actualWorker.dbManager.ActualizaRegistro(activeRow, primaryKeyFilter);
						}
					break;
				}
			}

			// Files that were not fetched are passed to StampDocument as empty strings.
			WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " Guarda los documentos obtenidos en el ADD. ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");

            //STAMP DOCUMENT in ADD
            DoctoDigitalUtils.StampDocument(id, idDocAPP, dd, digitalSATSignature, AckwnoledgeXML, AckwnoledgePDF, DPIVAPDF,
                activeRow.NoOperacion.Valor,
                typeDocAck,
                catalogsValue,
                nombreArchAcuse);

			//Finalmente actualizamos el registro que la aplicación espera
			activeRow.BandProceso.Valor = "0";
			// On the next pass, Estado "101" makes WorkerActivity set BandProceso to "1" on this
			// row.
			activeRow.Estado.Valor ="101";//Estampa en el ADD
			WorkerLog.WorkerLogger("IdDocument: " + activeRow.IdDocAPP.Valor + " Termina proceso DPIVA.  ", activeRow.IdEmpresa.Valor, "------------------processReceivedDocuments------------------");
			//Actualizamos el estatus del registro en base de datos
			actualWorker.dbManager.ActualizaRegistro(activeRow, primaryKeyFilter);
            // Releases the download slot on normal completion. When the method throws, the fault
            // continuation releases it instead.
            ProcessDocumentsWorkerMonitor.ReleaseStreamDownload();
		}//Fin processReceivedDocuments

		/// <summary>
        /// Método principal que se encarga de procesar los hilos
        /// </summary>
        /// <param name="actualWorker">Hilo actual</param>
		private void WorkerActivity(ProcessDocumentsWorker actualWorker)
		{        
			// Maps each PSRDD document id to its document type for one batched status query per
			// pass. It is rebuilt every pass.
			Dictionary<Guid, int> valuesToCheck = new Dictionary<Guid, int>();

			TblQueue lActiveRow = new TblQueue();

			//Actualizamos todos los registros de la tabla de comunicación con la App a estado 0 al inicio del proceso
			TblQueue filterRow = new TblQueue();
			filterRow.BandProceso.Valor = "0";

			// An empty filter row is passed, so rows left marked "1" by an earlier run become
			// eligible for dispatch again.
			actualWorker.dbManager.ActualizaRegistro(filterRow, new TblQueue());
			
			TblQueue primaryKeyFilter = new TblQueue();
			List<TblBase> lThisResult = new List<TblBase>();
			// lActiveRow is passed to ConsultaList on every pass with BandProceso set to "0".
			lActiveRow.BandProceso.Valor = "0";
			// The PSRDD configuration is loaded before any PSRDDInterface call in the loop.
			PSRDDInterface.LoadConfig();
			try
			{
				do
				{

                    lThisResult.Clear();
					lThisResult = actualWorker.dbManager.ConsultaList(primaryKeyFilter, lActiveRow);

                    foreach (TblQueue activeRow in lThisResult)
                    {
                        // The original state is saved before the switch can change it. The catch
                        // uses it to release only the slot this state could have taken. For
                        // example, a row in "5" changed to "0" releases nothing.
                        string estado = activeRow.Estado.Valor;
                        try
                        {
                            TblQueue lPrimaryKeyFilter = new TblQueue();
                            lPrimaryKeyFilter.IdDocAPP.Valor = activeRow.IdDocAPP.Valor;

                            switch (activeRow.Estado.Valor)
                            {
                                case "0": //Documento listo para procesarse
                                    {
                                        // The row is written as taken ("1") before its task
                                        // starts. A later pass re-reads BandProceso "1" and does
                                        // not dispatch the same row twice.
                                        if (ProcessDocumentsWorkerMonitor.LoadStreamUpload() && (activeRow.BandProceso.Valor == "0"))
                                        {
                                           
                                            activeRow.BandProceso.Valor = "1";

                                            actualWorker.dbManager.ActualizaRegistro(activeRow, lPrimaryKeyFilter);

                                            // The continuation runs only if the task faults. It
                                            // frees the upload slot and records the failure on the
                                            // row.
                                            Task.Factory.StartNew(() =>
                                            {
                                                processStatusRow(actualWorker, activeRow, lPrimaryKeyFilter);
                                            }).ContinueWith((t) =>
                                            {
                                                ProcessDocumentsWorkerMonitor.ReleaseStreamUpload();
                                                processException(actualWorker, t, activeRow);

                                            }, TaskContinuationOptions.OnlyOnFaulted);
                                        }
                                    }//Fin Case estado 0
                                    break;
                                // Moving the row back to "0" makes it eligible for upload on the
                                // next pass.
                                case "5": //Reproceso: regresa el documento a estado 0
                                    {
                                        activeRow.Estado.Valor = "0";
                                        actualWorker.dbManager.ActualizaRegistro(activeRow, lPrimaryKeyFilter);
                                    }//Fin Case estado 5 a estado 0
                                    break;
                                case "1": //Stampeado por PSRDD - Consultar la disponibilidad de los documentos
                                case "2":
                                    {
                                        // Duplicate PSRDD ids are skipped. An IdDocPSRDD that is
                                        // not a GUID throws here and is recorded by the catch
                                        // below with code 100.
                                        if (!valuesToCheck.ContainsKey(new Guid(activeRow.IdDocPSRDD.Valor)))
                                        {
                                            valuesToCheck.Add(new Guid(activeRow.IdDocPSRDD.Valor), int.Parse(activeRow.TipoDoctoPSRDD.Valor));
                                        }
                                    }//Fin Case estado 1 || 2
                                    break;
                                // "3" starts the download, and "10", "11" and "13" re-enter it.
                                // processReceivedDocuments resets Estado to "3", so a resumed row
                                // fetches everything again.
                                case "3": //Stampeado, proceder a consultar los documentos para recuperación
                                case "10":
                                case "11":
                                case "13":
                                    {
                                        if (ProcessDocumentsWorkerMonitor.LoadStreamDownload() && (activeRow.BandProceso.Valor == "0"))
                                        {
                                            activeRow.BandProceso.Valor = "1";

                                            actualWorker.dbManager.ActualizaRegistro(activeRow, lPrimaryKeyFilter);

                                            Task.Factory.StartNew(() =>
                                            {
                                                processReceivedDocuments(actualWorker, activeRow, lPrimaryKeyFilter);
                                            }).ContinueWith((t) =>
                                            {
                                                ProcessDocumentsWorkerMonitor.ReleaseStreamDownload();
                                                processException(actualWorker, t, activeRow);
                                            }, TaskContinuationOptions.OnlyOnFaulted);
                                        }
                                    }//Fin Case Guardar DOCS
                                    break;
                                // Final states "101" and "4" only get BandProceso "1", so they are
                                // not dispatched again. Any other Estado, such as "12", is left as
                                // it is.
                                case "101": //Documentos guardados
                                    {
                                        activeRow.BandProceso.Valor = "1";
                                        actualWorker.dbManager.ActualizaRegistro(activeRow, lPrimaryKeyFilter);
                                    }//Fin Case FINISH
                                    break;
                                case "4": //Error al subir el archivo o al encolarlo
                                    {
                                        activeRow.BandProceso.Valor = "1";
                                        actualWorker.dbManager.ActualizaRegistro(activeRow, lPrimaryKeyFilter);
                                    }//Fin Case EstadosError (4)
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (estado == "0")
                                ProcessDocumentsWorkerMonitor.ReleaseStreamUpload();
                            else if (estado == "3" || estado == "10" || estado == "11" || estado == "13")
                                ProcessDocumentsWorkerMonitor.ReleaseStreamDownload();
                            // Code 100 is not in ProcessError's retry list, so a row that fails
                            // here ends in Estado "4".
                            ProcessError(actualWorker, activeRow, activeRow.IdDocAPP.Valor, 100, ex.Message);
                        }
					}//Fin foreach

                    // One call reports the status of every document collected in this pass.
                    List<StatusResult> results = PSRDDInterface.GetDocumentstatus(valuesToCheck);

                    if (results != null)
                    {
                        foreach (var update in results)
                        {
                            TblQueue values = new TblQueue();
                            TblQueue primaryKey = new TblQueue();
                            // The reported status is written as text into Estado, which the switch
                            // reads on the next pass. The update uses IdDocPSRDD as its key, not
                            // IdDocAPP.
                            values.Estado.Valor = update.DocumentStatus.ToString();  
                            values.NoOperacion.Valor = update.OperationNum;
                            values.DescError.Valor = update.Message;
                            values.CodError.Valor = update.ErrorCode.ToString();
                            primaryKey.IdDocPSRDD.Valor = update.DocumentID;
                            actualWorker.dbManager.ActualizaRegistro(values, primaryKey);
                        }
                    }
                    valuesToCheck.Clear();
                    // A pass that found no rows waits 13 s in total; otherwise it waits 10 s.
                    if (lThisResult.Count == 0)
                        Thread.Sleep(3000);

					Thread.Sleep(10000);
                }
                while (!actualWorker.task.IsFaulted);//Fin DO

                // Whether the loop ends or an exception escapes it, the worker removes itself from
                // the monitor's list and closes its database connection.
                ProcessDocumentsWorkerMonitor.DeleteWorkerFromList(actualWorker);
				actualWorker.dbManager.TerminaConexion();
			}
			catch (Exception ex)
			{
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                ProcessDocumentsWorkerMonitor.DeleteWorkerFromList(actualWorker);
				actualWorker.dbManager.TerminaConexion();
            }//Fin try-catch principal
        }
        #endregion
    }//Fin clase
}
