// Stand-in for the PSRDD client library (the PSRDD broker and file-sharing services). The broker checks the
// product licence: it refuses every request that carries a licence (ValidateUploadDocument, EnqueueDocument,
// the file-sharing UploadDocument). The calls without a licence answer from what it holds: it never accepted a
// document or an operation, so every one asked for is unknown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Serialization;
using PSRDD.Client.Public.BrokerService;

namespace PSRDD.Client
{
    public enum ServiceURL { FileSharing, Broker }

    public static class ConfigurationService
    {
        internal static readonly Dictionary<ServiceURL, string> Urls = new Dictionary<ServiceURL, string>();

        public static void SetURL(ServiceURL service, string url)
        {
            Urls[service] = url;
        }
    }

    internal static class Licence
    {
        public const int RefusedCode = 1401;
        public const string RefusedMessage = "La licencia del producto no es válida: el número de serie, el código de sitio o el código de activación no corresponden.";

        public static ErrorContent Refusal()
        {
            return new ErrorContent { Code = RefusedCode, Message = RefusedMessage };
        }
    }
}

namespace PSRDD.Client.Public
{
    public static class FileSharingPublicClient
    {
        public static FileSharingService.UploadFileSharingResult UploadDocument(byte[] file, string fileName, string validationToken, string rfc,
            string licenseSerial, string licenseVerification)
        {
            return new FileSharingService.UploadFileSharingResult { DocumentID = Guid.Empty, ErrorContent = Client.Licence.Refusal() };
        }
    }
}

namespace PSRDD.Client.Public.Broker
{
    public class BrokerPublicClient : IBrokerService
    {
        private static FaultException Unknown(string what)
        {
            return new FaultException("La operación o el documento " + what + " no existe en el PSRDD.");
        }

        public ValidateUploadResult ValidateUploadDocument(ValidateUploadParams parameters)
        {
            return new ValidateUploadResult { ResultType = ResultType.DocError, ErrorContent = Client.Licence.Refusal() };
        }

        public QueueDocumentResult EnqueueDocument(EnqueueDocumentParams parameters)
        {
            return new QueueDocumentResult { ErrorContent = Client.Licence.Refusal() };
        }

        public QueueDocumentStatusResult GetQueueDocumentStatus(GetQueueDocumentStatusParams parameters)
        {
            return new QueueDocumentStatusResult
            {
                DocumentStatus = parameters.DocumentIDs.Select(id => new QueueDocumentStatus
                {
                    DocumentID = id,
                    DocumentStatus = QueueDocumentStatusEnum.ConError,
                    Message = "{\"ErrorContent\":{\"Code\":1404,\"Message\":\"El documento " + id + " no existe en el PSRDD.\"}}"
                }).ToArray()
            };
        }

        public AcknowledgeResult GetAcknowledge(AcknowledgeParams parameters) { throw Unknown(parameters.OperationNumber); }

        public Stream GetPDFAcknowledge(AcknowledgeParams parameters) { throw Unknown(parameters.OperationNumber); }

        public Stream GetPDFDocument(AcknowledgeParams parameters) { throw Unknown(parameters.OperationNumber); }

        public AcknowledgeTypeDocument[] GetDocumentsToDownload(DocumentsToDownloadParams parameters)
        {
            return new[] { AcknowledgeTypeDocument.AcknowledgeOpinion, AcknowledgeTypeDocument.AcknowledgePDF, AcknowledgeTypeDocument.DPIVAPDF };
        }

        public StatusInfoResult GetDocumentsStatus(DocINFORequestParams parameters) { throw Unknown(parameters.TokenGuid); }
    }
}

namespace PSRDD.Client.Public.BrokerService
{
    public enum TypeDocumentParam { All = 0, DPIVA = 1 }

    public enum ResultType { RequestFile, EnqueueRequest, DocSended, DocProcessBeforeError, DocError }

    public enum QueueDocumentStatusEnum { Encolado = 0, EnProceso = 1, Timbrado = 2, Procesado = 3, ConError = 4 }

    public enum AcknowledgeTypeDocument { AcknowledgeOpinion, AcknowledgePDF, DPIVAPDF }

    public enum Status { Pending, Ready }

    public class ErrorContent
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }

    public class Licensing
    {
        public string ActivationCode { get; set; }
        public string SerialNumber { get; set; }
        public string SiteCode { get; set; }
        public string Version { get; set; }
    }

    public class ValidateUploadParams
    {
        public Licensing Licensing { get; set; }
        public string RFC { get; set; }
        public string HashDocument { get; set; }
        public TypeDocumentParam TypeDocument { get; set; }
    }

    public class EnqueueDocumentParams
    {
        public Licensing Licensing { get; set; }
        public Guid[] DocumentIDs { get; set; }
        public string RFC { get; set; }
        public TypeDocumentParam TypeDocument { get; set; }
    }

    public class GetQueueDocumentStatusParams
    {
        public Guid[] DocumentIDs { get; set; }
        public TypeDocumentParam TypeDocument { get; set; }
    }

    public class AcknowledgeParams
    {
        public string Certificate { get; set; }
        public string DigitalSeal { get; set; }
        public string OperationNumber { get; set; }
        public string RFC { get; set; }
    }

    public class DocumentsToDownloadParams
    {
        public TypeDocumentParam TypeDocument { get; set; }
    }

    public class DocINFORequestParams
    {
        public string RFC { get; set; }
        public string TokenGuid { get; set; }
    }

    public class ValidateUploadResult
    {
        public ResultType ResultType { get; set; }
        public string TokenValidation { get; set; }
        public string OperationNumber { get; set; }
        public Guid DocumentID { get; set; }
        public ErrorContent ErrorContent { get; set; }
    }

    public class QueueDocumentResult
    {
        public ErrorContent ErrorContent { get; set; }
    }

    public class QueueDocumentStatus
    {
        public Guid DocumentID { get; set; }
        public QueueDocumentStatusEnum DocumentStatus { get; set; }
        public string Message { get; set; }
        public string OperationNumber { get; set; }
    }

    public class QueueDocumentStatusResult
    {
        public QueueDocumentStatus[] DocumentStatus { get; set; }
    }

    public class AcknowledgeResult
    {
        public bool Status { get; set; }
        public string DigitalSATSignature { get; set; }
        public string AckwnoledgeXML { get; set; }
    }

    public class InfoResult
    {
        public Status Status { get; set; }
    }

    public class StatusInfoResult
    {
        public IEnumerable<InfoResult> InfoResult { get; set; }
    }

    public interface IBrokerService
    {
        ValidateUploadResult ValidateUploadDocument(ValidateUploadParams parameters);
        QueueDocumentResult EnqueueDocument(EnqueueDocumentParams parameters);
        QueueDocumentStatusResult GetQueueDocumentStatus(GetQueueDocumentStatusParams parameters);
        AcknowledgeResult GetAcknowledge(AcknowledgeParams parameters);
        Stream GetPDFAcknowledge(AcknowledgeParams parameters);
        Stream GetPDFDocument(AcknowledgeParams parameters);
        AcknowledgeTypeDocument[] GetDocumentsToDownload(DocumentsToDownloadParams parameters);
        StatusInfoResult GetDocumentsStatus(DocINFORequestParams parameters);
    }
}

namespace PSRDD.Client.Public.FileSharingService
{
    public class UploadFileSharingResult
    {
        public Guid DocumentID { get; set; }
        public BrokerService.ErrorContent ErrorContent { get; set; }
    }
}

namespace PSRDD.Utils
{
    public class MemoryFileObject
    {
        public byte[] file { get; set; }
        public string fileName { get; set; }
    }

    public static class MemoryStreamSerializer
    {
        public static MemoryStream SerializeToStream(MemoryFileObject value)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(MemoryFileObject)).Serialize(stream, value);
            return stream;
        }
    }

    public static class HashManager
    {
        public static string getHashSHA1Base64(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(data));
        }
    }
}
