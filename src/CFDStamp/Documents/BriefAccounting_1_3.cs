/*
 * Validates, signs and re-validates a 1_3 trial balance document, with the certificate loaded from
 * whichever storage backend the index is configured for. Each instance holds a stylesheet folder
 * from configuration, a control tag whose time zone is passed to every validation and
 * serialization, and a certificate id. PreIssue only validates. Issue validates, derives the
 * original string with the stylesheet named by kFileNameXSLT1_1, loads the certificate either from
 * Lucene-backed storage or through a session-less lookup, checks the password, signs, writes the
 * seal fields onto the document and validates again. Failures are logged and rethrown.
 */
using System;
using DigitalStorage.Documents;
using System.IO;
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DigitalStorage;
using CFDStamp.Interface;
using SaciEntities.Sessions.Etc;
using Stamping.BusinessLayer;
using StorageBaseEntities;

namespace CFDStamp.Documents
{
    public class BriefAccounting_1_3 : DocumentBriefAccounting_1_3, IFiscalDocument
    {
        protected readonly string _pathXSLT;
        /// <summary>
        /// Despite its name, this constant names the 1_2 stylesheet, which GetOriginalString
        /// applies to 1_3 documents.
        /// </summary>
        public const string kFileNameXSLT1_1 = "BalanzaComprobacion_1_2.xslt";
        protected readonly ControlTagSaci _controlTag;
        protected readonly Guid _guidCertificate;
        /// <summary>
        /// Passed to getActualStorageName to ask which storage backend the index uses for company
        /// data.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";

        public BriefAccounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag) :
            base(indexName, guidDocument, controlTag.timeZone)
        {
            // The folder comes from the "PathXSLT" setting under "Fiscal"/"AppSettings" and is
            // combined with the stylesheet file name when the original string is built.
            _pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Takes no certificate id, unlike the other two constructors.
        /// </summary>
        public BriefAccounting_1_3(string indexName, Guid guidDocument, BalanzaSACI_1_3 document, ControlTagSaci controlTag) :
          base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        public BriefAccounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument, BalanzaSACI_1_3 document, ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Validates without signing or changing fields, and logs under the
        /// "BriefAccounting.PreIssue" source name.
        /// </summary>
        public void PreIssue()
        {
            try
            {
                var response = ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message + " | ";
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "BriefAccounting.PreIssue", null));

                throw ex;
            }
        }

        /// <summary>
        /// Order matters: validate, build the original string, load and check the certificate,
        /// sign, set fields, validate again.
        /// </summary>
        public void Issue(string password)
        {
            try
            {
                var response = ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlValid = response.xmlValid;
                // Trims the XML and strips every U+FEFF byte order mark character so the XSLT
                // transformation receives clean input.
                string originalString = GetOriginalString(xmlValid.Trim().Replace("\uFEFF", ""));

                // Placeholders that either storage branch below overwrites.
                ValidateCerResponse responseCer = new ValidateCerResponse();
                Certificado obj = new Certificado();

                // When the company storage is named "Lucene", the certificate is read through the
                // DigitalStorage document class. Otherwise it is fetched without a session and
                // wrapped in the StorageBaseEntities certificate class. Both branches leave obj
                // and responseCer set the same way.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate ds = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                    obj = (Certificado)ds.GetDocument();
                    responseCer = ds.ValidateDocument(password);
                }
                else
                {
                    obj = new DigitalStorage.DigitalStorage().getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), _document.RFC);
                    var dsNuevo = new StorageBaseEntities.DocumentCertificate(_indexName, _guidCertificate, _document.RFC, obj);
                    responseCer = dsNuevo.ValidateDocument(password);

                }

                // The password check happens before any key material touches disk.
                if (responseCer.HasError)
                    throw new ExceptionDSL(responseCer.GetErrorMessageFromArray(responseCer.ErrorMessage), "12001");

                ValidateXMLResponse response2;
                // The GUID makes the temporary key and XML file names unique per call.
                Guid pseudoSession = System.Guid.NewGuid();
                string keyPath = pseudoSession + ".key";
                string filePath = pseudoSession + ".xml";
                try
                {
                    string sign = "";

                    var certificate = Convert.FromBase64String(obj.LlavePrivada);
                    // MakeSignaturePKI needs the private key as a file, so the decoded bytes are
                    // written to keyPath first.
                    MakeCert.WriteCertificate(keyPath, certificate);

                    var sw = new FileUtils("", filePath);
                    sw.Write(xmlValid);

                    sign = BLCryptographicService.MakeSignaturePKI(originalString, keyPath, password);

                    // These fields are set only after signing, so the signed original string never
                    // contains the seal itself.
                    _document.noCertificado = obj.CertificateInf.SerialNumber;
                    _document.Sello = sign;
                    _document.Certificado = obj.LlavePublica;
                }
                catch (Exception ex)
                {
                    string errorMessage = ex.Message + " | ";
                    Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "BriefAccounting.Issue", null));
                    throw ex;
                }
                finally
                {
                    // Temporary files are removed even when signing fails; File.Delete ignores
                    // files that do not exist.
                    System.IO.File.Delete(keyPath);
                    System.IO.File.Delete(filePath);
                }

                // The second validation checks the document after its signing fields are set.
                response2 = ValidateDocument(_controlTag.timeZone);
                if (response2.HasError)
                    throw new ExceptionDSL(response2.GetErrorMessageFromArray(response2.ErrorMessage), "12023");

            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message + " | ";
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "BriefAccounting.Issue", null));

                throw ex;
            }
        }

        public string GetOriginalString(string xml)
        {
            string originalString = String.Empty;
            originalString = ComprobanteXML.generaCadenaOriginal(System.IO.Path.Combine(_pathXSLT, kFileNameXSLT1_1), xml);
            return originalString;
        }

        public string GetOriginalStringComprobante()
        {
            string xml = String.Empty;
            // Serializes the current document with the 1_3 serializer, so the result reflects any
            // fields set by Issue.
            xml = FiscalDocumentSerializer.SerializeBriefAccounting_1_3(_document, _controlTag.timeZone);
            return GetOriginalString(xml);
        }

        /// <summary>
        /// Returns an empty string for every input; no stamp string applies here.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null, so callers must not expect a digital stamp from this type.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
