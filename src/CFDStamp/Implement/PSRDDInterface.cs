/*
 * Static gateway to the PSRDD broker and file-sharing services, together with the result types
 * returned to callers. LoadConfig must run first: it reads the service URLs from configuration,
 * passes them to PSRDD.Client.ConfigurationService only when they have changed, and creates the
 * shared brokerService client used by every broker call. UploadFile and GetHash prepare and send a
 * document, while ValidateUpload, EnqueueDocument and GetDocumentstatus drive the queue. The
 * acknowledgment and PDF methods fetch stamping outputs, streaming the PDFs and returning them as
 * base64 text.
 */
namespace CFDStamp.Implement
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Text;
    using DSLCommon;
    using Newtonsoft.Json;
    using PSRDD.Client;
    using PSRDD.Client.Public;
    using PSRDD.Client.Public.Broker;
    using PSRDD.Client.Public.BrokerService;
    using PSRDD.Client.Public.FileSharingService;
    using PSRDD.Utils;
    using SaciReferences.ConfigurationServices;

    /// <summary>
    /// One entry per document from GetDocumentstatus. DocumentStatus holds the
    /// QueueDocumentStatusEnum value as an int. ErrorCode is 0 when no error content was found and
    /// 100 when the status query itself failed.
    /// </summary>
    public class StatusResult
    {
        public string DocumentID;
        public int DocumentStatus;
        public string Message;
        public string OperationNum;
        public int ErrorCode;
    }

    public class InfoResult
    {
        public string Ackwnoledge;
        public string Seal;
        public bool Status;
    }

    /// <summary>
    /// Copy of PSRDD.Client.Entities.StampingResult adapted as to not rely in PSRDD.Client dll
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class StampingResult
    {
        [System.Runtime.Serialization.DataMember]
        public ResultType ResultType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string OperationNumber { get; set; }
        [System.Runtime.Serialization.DataMember]
        public LicenseInfo LicenseInfo { get; set; }
        /// <summary>
        /// GetDocumentstatus reads only this member of the deserialized message. When it is
        /// present, the entry is reported as ConError with its Code and Message.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ErrorContent ErrorContent { get; set; }
        [System.Runtime.Serialization.DataMember]
        public List<string> ExtraInformation { get; set; }
    }

    public class LicenseInfo
    {
        public string InformacionAdicional { get; set; }
        public string InformacionSaldo { get; set; }
    }

    public class ErrorContent
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }

    public class PSRDDInterface
    {
        private static string _temporalStreamingFolder = string.Empty;
        /// <summary>
        /// The cached URLs start empty, and each is compared with the configured value so that
        /// SetURL is called only on a change. A configured value equal to the cached one, including
        /// an empty one on the first load, is never passed to SetURL.
        /// </summary>
        private static string _fileSharingServiceURL = string.Empty;
        private static string _brokerServiceURL = string.Empty;

        /// <summary>
        /// Null until LoadConfig completes without error. Every broker method dereferences it, so
        /// calling one earlier throws NullReferenceException.
        /// </summary>
        private static IBrokerService brokerService = null;

        /// <summary>
        /// Builds the licensing block sent with validate and enqueue requests, with Version fixed
        /// to "1".
        /// </summary>
        private static Licensing GetLicensing(string licenseSerialNumber, string licenseSiteCode, string licenseActivationCode)
        {
            return new Licensing
            {
                ActivationCode = licenseActivationCode,
                SerialNumber = licenseSerialNumber,
                SiteCode = licenseSiteCode,
                Version = "1"
            };
        }

        /// <summary>
        /// Any exception is discarded, and it can leave the state partly updated. For example, a
        /// null configured broker URL throws at Equals after the file-sharing URL has already been
        /// changed, and brokerService is then never replaced.
        /// </summary>
        public static void LoadConfig()
        {
            try
            {
                // Set on ServicePointManager, so the callback applies to the whole process and
                // accepts a server certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate (System.Object parent, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                ConfigurationClient ws = new ConfigurationClient();

                if (string.IsNullOrEmpty(_temporalStreamingFolder))
                {
                    // Resolved against the working directory at the first call and not recomputed
                    // afterwards.
                    _temporalStreamingFolder = Path.Combine(Environment.CurrentDirectory, @"StrTmp");
                }

                string psrddFileSharingURL = (string)ws.GetValue("Fiscal", "AppSettings", "URLPSRDDFileSharing");
                if (!psrddFileSharingURL.Equals(_fileSharingServiceURL))
                {
                    _fileSharingServiceURL = psrddFileSharingURL;
                    PSRDD.Client.ConfigurationService.SetURL(ServiceURL.FileSharing, _fileSharingServiceURL);
                }

                string psrddBrokerURL = (string)ws.GetValue("Fiscal", "AppSettings", "URLPSRDDBroker");
                if (!psrddBrokerURL.Equals(_brokerServiceURL))
                {
                    _brokerServiceURL = psrddBrokerURL;
                    PSRDD.Client.ConfigurationService.SetURL(ServiceURL.Broker, _brokerServiceURL);
                }
                ws.Close();

                ServicePointManager.ServerCertificateValidationCallback =
                    delegate (System.Object parent, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                // A new client is created on each call and replaces the previous one.
                brokerService = new BrokerPublicClient();
            }
            catch (System.Exception)
            {
                // Nothing
            }
        }

        /// <summary>
        /// Uploads the UTF-8 bytes of the DPIVA contents with an empty file name. new Guid throws
        /// FormatException if either id string is not a GUID.
        /// </summary>
        public static UploadFileSharingResult UploadFile(
            string dslGuid, string guidDocument, string validationToken, string rfc,
            string licenseSerialNumber, string licenseVerificationNumber)
        {


            string xmlDocument = DoctoDigitalUtils.GetDocumentContents(new Guid(dslGuid), new Guid(guidDocument), MetadataType.DPIVA, SaciEntities.Sessions.Type.Fiscal, rfc);

            return FileSharingPublicClient.UploadDocument(
                Encoding.UTF8.GetBytes(xmlDocument), string.Empty,
                validationToken, rfc,
                licenseSerialNumber, licenseVerificationNumber
            );
        }

        /// <summary>
        /// documentType is cast straight to TypeDocumentParam with no range check, so any integer
        /// is passed through unchanged.
        /// </summary>
        public static ValidateUploadResult ValidateUpload(
            string hash, string rfc, int documentType,
            string licenseSerialNumber, string licenseSiteCode, string licenseActivationCode)
        {


            ValidateUploadParams validateUploadParams = new ValidateUploadParams
            {
                Licensing = GetLicensing(licenseSerialNumber, licenseSiteCode, licenseActivationCode),
                RFC = rfc,
                HashDocument = hash,
                TypeDocument = (TypeDocumentParam)documentType
            };

            return brokerService.ValidateUploadDocument(validateUploadParams);
        }

        public static QueueDocumentResult EnqueueDocument(Guid documentID, string rfc, int documentType,
            string licenseSerialNumber, string licenseSiteCode, string licenseActivationCode)
        {


            // The single id is wrapped in a one-element array.
            EnqueueDocumentParams queueDocumentParams = new EnqueueDocumentParams
            {
                Licensing = GetLicensing(licenseSerialNumber, licenseSiteCode, licenseActivationCode),
                DocumentIDs = new Guid[] { documentID },
                RFC = rfc,
                TypeDocument = (TypeDocumentParam)documentType
            };

            return brokerService.EnqueueDocument(queueDocumentParams);
        }

        /// <summary>
        /// An empty dictionary returns null rather than an empty list. All ids are queried with one
        /// type, taken from the first value in enumeration order. For example, with {A:1, B:2} both
        /// ids are queried under whichever type enumerates first.
        /// </summary>
        public static List<StatusResult> GetDocumentstatus(Dictionary<Guid, int> dictionary)
        {
            if (dictionary.Keys.Count <= 0)
                return null;

            List<StatusResult> lst = new List<StatusResult>(); 
            List<Guid> docIDs = new List<Guid>();
            docIDs.Clear();
            docIDs.AddRange(dictionary.Keys);
            
            TypeDocumentParam typeDoc = (TypeDocumentParam)dictionary.Values.ElementAt(0);

            try
            {
                GetQueueDocumentStatusParams queueDocumentStatusParams = new GetQueueDocumentStatusParams
                {
                    DocumentIDs = docIDs.ToArray(),
                    TypeDocument = typeDoc
                };


                foreach (QueueDocumentStatus queDocStatus in brokerService.GetQueueDocumentStatus(queueDocumentStatusParams).DocumentStatus)
                {
                    int errorCode = 0;
                    string errorMessage = queDocStatus.Message;

                    // For these two statuses, Message holds a JSON StampingResult. For example, a
                    // Procesado entry with ErrorContent {Code 301, Message "x"} becomes ConError
                    // with ErrorCode 301 and Message "x". If deserialization throws, the loop
                    // stops, entries already added stay in lst, and the catch then adds one entry
                    // for every requested id.
                    if (queDocStatus.DocumentStatus == QueueDocumentStatusEnum.Procesado || queDocStatus.DocumentStatus == QueueDocumentStatusEnum.ConError)
                    {
                        StampingResult stampingResult = JsonConvert.DeserializeObject<StampingResult>(queDocStatus.Message);

                        if (stampingResult.ErrorContent != null)
                        {
                            errorCode = stampingResult.ErrorContent.Code;
                            errorMessage = stampingResult.ErrorContent.Message;


                            queDocStatus.DocumentStatus = QueueDocumentStatusEnum.ConError;
                        }
                    }

                    // With no error code, the broker's message is dropped. That includes the JSON
                    // on Procesado entries and the text on ConError entries that have no
                    // ErrorContent.
                    if (errorCode == 0) { errorMessage = ""; }

                    lst.Add(new StatusResult()
                    {
                        DocumentID = queDocStatus.DocumentID.ToString(),
                        DocumentStatus = (int)queDocStatus.DocumentStatus,
                        ErrorCode = errorCode,
                        Message =  errorMessage,
                        OperationNum = queDocStatus.OperationNumber
                    });
                }


            }
            catch (Exception ex)
            {
                // Every requested id is reported as status 0 with ErrorCode 100 and the exception
                // text, and OperationNum is left null.
                foreach (Guid id_analizar in docIDs)
                {
                    lst.Add(new StatusResult()
                    {
                        DocumentID = id_analizar.ToString(),
                        DocumentStatus = 0, // Queued
                        ErrorCode = 100,
                        Message = ex.Message
                    });
                }

            }

            return lst;

        }

        /// <summary>
        /// Takes the same four values as the two PDF methods below. ProcessDocument uses the
        /// returned Status, DigitalSATSignature and AckwnoledgeXML.
        /// </summary>
        public static AcknowledgeResult GetXmlAcknowledge(
            string operationNumber, string rfc, string documentCertificate, string documentSignature)
        {


            AcknowledgeParams acknowledgmentParams = new AcknowledgeParams
            {
                Certificate = documentCertificate,
                DigitalSeal = documentSignature,
                OperationNumber = operationNumber,
                RFC = rfc
            };

            return brokerService.GetAcknowledge(acknowledgmentParams);
        }

        public static string GetPdfAcknowledge(
            string operationNumber, string rfc, string documentCertificate, string documentSignature)
        {


            AcknowledgeParams acknowledgmentParams = new AcknowledgeParams
            {
                Certificate = documentCertificate,
                DigitalSeal = documentSignature,
                OperationNumber = operationNumber,
                RFC = rfc
            };

            // The stream is copied in 4096-byte chunks until Read returns 0, then encoded. For
            // example, a 10000-byte PDF is read as 4096, 4096 and 1808 bytes and becomes 13336
            // base64 characters.
            Stream fileStream = brokerService.GetPDFAcknowledge(acknowledgmentParams);

            byte[] arrayByte = new byte[4096];
            int arrayRead = 0;
            string retVal = string.Empty;

            // Llamada al web service
            using (MemoryStream memory = new MemoryStream())
            {
                while ((arrayRead = fileStream.Read(arrayByte, 0, arrayByte.Length)) > 0)
                {
                    memory.Write(arrayByte, 0, arrayRead);
                }

                retVal = Convert.ToBase64String(memory.ToArray());
            }

            return retVal;
        }

        public static string getPDFDPIVA(
            string operationNumber, string rfc, string documentCertificate, string documentSignature)
        {


            AcknowledgeParams acknowledgmentParams = new AcknowledgeParams
            {
                Certificate = documentCertificate,
                DigitalSeal = documentSignature,
                OperationNumber = operationNumber,
                RFC = rfc
            };

            // Same copy and encoding as GetPdfAcknowledge, but for the declaration PDF, which
            // StampDocument stores as "Declaracion PDF".
            Stream fileStream = brokerService.GetPDFDocument(acknowledgmentParams);

            byte[] arrayByte = new byte[4096];
            int arrayRead = 0;
            string retVal = string.Empty;

            // Llamada al web service
            using (MemoryStream memory = new MemoryStream())
            {
                while ((arrayRead = fileStream.Read(arrayByte, 0, arrayByte.Length)) > 0)
                {
                    memory.Write(arrayByte, 0, arrayRead);
                }

                retVal = Convert.ToBase64String(memory.ToArray());
            }

            return retVal;
        }

        public static AcknowledgeTypeDocument[] GetDocumentsToDownload(TypeDocumentParam documentType)
        {
            try
            {
                DocumentsToDownloadParams globalParameters = new DocumentsToDownloadParams
                {
                    TypeDocument = documentType
                };

                // The catch only rethrows, so exceptions reach the caller with their original
                // stack.
                return brokerService.GetDocumentsToDownload(globalParameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static StatusInfoResult GetDocumentsStatus(DocINFORequestParams documentParams)
        {
            try
            {
                // Only RFC and TokenGuid are copied into a new parameters object; other fields of
                // documentParams are not sent.
                DocINFORequestParams parameters = new DocINFORequestParams
                {
                    RFC = documentParams.RFC,
                    TokenGuid = documentParams.TokenGuid
                };

                return brokerService.GetDocumentsStatus(parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static string GetHash(string fileContents)
        {
            // Hashes the serialized MemoryFileObject wrapper, which holds the UTF-8 bytes and an
            // empty file name, and not the raw text. The result therefore differs from a hash of
            // the bare bytes.
            return HashManager.getHashSHA1Base64(
                MemoryStreamSerializer.SerializeToStream(
                    new MemoryFileObject
                    {
                        file = Encoding.UTF8.GetBytes(fileContents),
                        fileName = string.Empty
                    }
                ).ToArray()
            );
        }

    }
}
