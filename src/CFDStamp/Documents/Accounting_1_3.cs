/*
 * Signs a period accounting-entries document of type PolizasSACI_1_3 with a company certificate.
 * PreIssue only runs the base validation. Issue validates the document, applies
 * PolizasPeriodo_1_2.xslt to the validated XML to get the original string, and loads the
 * certificate from one of two stores chosen by the company's storage name. After a password check
 * it signs with the private key, which is kept in a temporary file only while signing. It then
 * records serial, signature and public certificate on _document and validates again. Errors are
 * logged through Enterprise Library and rethrown.
 */
using System;
using System.Linq;
using System.IO;

using DSLCommon;
using DSLCommon.CFDI;
using DigitalStorage.Documents;
using DigitalStorage;
using StorageBaseEntities;
using SaciEntities.Sessions.Etc;

namespace CFDStamp.Documents
{
    public class Accounting_1_3 : DocumentAccounting_1_3, CFDStamp.Interface.IFiscalDocument
    {
        #region Properties
        /// <summary>
        /// XSLT folder read from the Fiscal AppSettings PathXSLT key; GetOriginalString appends
        /// kFileNameXSLT1_1 to it.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Gives the timeZone used by the base constructor, ValidateDocument and the serializer.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate id used by Issue with _document.RFC in either certificate lookup; set only
        /// by overloads that take guidCertificate.
        /// </summary>
        protected readonly Guid _guidCertificate;
        /// <summary>
        /// Despite its name, this is the 1_2 transform file name that GetOriginalString applies.
        /// </summary>
        public const string kFileNameXSLT1_1 = "PolizasPeriodo_1_2.xslt";
        /// <summary>
        /// Scope passed to StorageTypeList.getActualStorageName to decide which certificate lookup
        /// Issue uses.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";
        #endregion

        #region Constructors

        /// <summary>
        /// Receives ids only, so the base is built from the index name and document guid without a
        /// document object; _config is inherited and read once the base constructor has run.
        /// </summary>
        public Accounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        /// <summary>
        /// No certificate id here, so _guidCertificate stays at its default and Issue needs the
        /// overload that receives one.
        /// </summary>
        public Accounting_1_3(string indexName, Guid guidDocument, PolizasSACI_1_3 document
            , ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
        }

        public Accounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument,
            PolizasSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }
        #endregion


        #region Interface IFiscalDocument Members

        /// <summary>
        /// Base validation only; on errors it throws ExceptionDSL "12023" with the joined messages
        /// and otherwise leaves everything unchanged.
        /// </summary>
        public void PreIssue()
        {
            try
            {
                ValidateXMLResponse response = this.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                {
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
                }
            }
            catch (Exception exception)
            {
                String.Concat(exception.Message, " | ");
                // Logged with category "ExceptionHandling", priority 1, event id 1, Error severity
                // and the title "Accounting.PreIssue".
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                    new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                        DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(exception) + " || " + exception.StackTrace,
                        "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.PreIssue", null));

                throw exception;
            }
        }

        /// <summary>
        /// Fills the signature fields on _document using the certificate unlocked by password;
        /// "12023" signals validation failures and "12001" signals a certificate that fails its
        /// check.
        /// </summary>
        public void Issue(string password)
        {
            try
            {
                ValidateXMLResponse response = this.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                {
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
                }

                string xml = response.xmlValid;
                // Trimming and removing U+FEFF byte order marks means the original string is
                // computed from the validated text itself.
                string cadenaOriginal = GetOriginalString(xml.Trim().Replace("\uFEFF", ""));
                // Placeholders that both branches below overwrite, so the certificate used
                // afterwards is always one that was actually loaded.
                ValidateCerResponse responseCert = new ValidateCerResponse();
                Certificado cert = new Certificado();
                // Exact, case-sensitive match. The name "Lucene" uses
                // DigitalStorage.Documents.DocumentCertificate for both loading and validation.
                // Any other storage name loads through DigitalStorage and validates with
                // StorageBaseEntities.DocumentCertificate.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate documentCertificate = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                    cert = (Certificado)documentCertificate.GetDocument();

                    responseCert = documentCertificate.ValidateDocument(password);
                }
                else
                {
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // Fetches the complete certificate by index, certificate id as string and RFC;
                    // the wrapper below validates that loaded object with the password.
                    cert = ds.getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), _document.RFC);
                    StorageBaseEntities.DocumentCertificate documentCertificate = new StorageBaseEntities.DocumentCertificate(_indexName, _guidCertificate, _document.RFC, cert);
                    responseCert = documentCertificate.ValidateDocument(password);
                }

                if (responseCert.HasError)
                {
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");
                }
                // The same new GUID names both temporary files as relative paths, so calls never
                // reuse each other's files.
                Guid g = Guid.NewGuid();
                string pathName = g + ".key";
                string file = g + ".xml";
                try
                {
                    string sello = "";

                    // The private key of whichever certificate was loaded above is base64 text,
                    // decoded here and written to the .key file for the path-based signing call.
                    byte[] buffer = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathName, buffer);

                    new DSLCommon.Utilities.FileUtils("", file).Write(xml);

                    // The signature covers the original string, created with the key file and the
                    // caller's password.
                    sello = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, pathName, password);

                    // Set only once signing has returned, so an earlier failure leaves the
                    // document's fields untouched.
                    _document.noCertificado = cert.CertificateInf.SerialNumber;
                    _document.Sello = sello;
                    _document.Certificado = cert.LlavePublica;
                }
                catch (Exception exception)
                {
                    String.Concat(exception.Message, " | ");
                    // Logged as "Accounting.Issue" and rethrown; the outer catch logs the same
                    // exception a second time.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                        new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                            DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(exception) + " || " + exception.StackTrace,
                            "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.Issue", null));

                    throw exception;

                }
                finally
                {
                    // Executed on every exit from the try, so the decoded key file is deleted
                    // after success or failure; File.Delete does not throw if the file was never
                    // created.
                    File.Delete(pathName);
                    File.Delete(file);
                }

                // Validates once more with the new signing fields in place; failures raise
                // "12023".
                response = this.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                {
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                }
            }
            catch (Exception exception)
            {
                String.Concat(exception.Message, " | ");
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                    new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                        DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(exception) + " || " + exception.StackTrace,
                        "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.Issue", null));

                throw exception;
            }
        }

        /// <summary>
        /// Joins _pathXSLT with PolizasPeriodo_1_2.xslt, e.g. "C:\Xslt" gives
        /// "C:\Xslt\PolizasPeriodo_1_2.xslt", and returns the transform of xml.
        /// </summary>
        protected string GetOriginalString(string xml)
        {
            string cadenaRegresar = string.Empty;


            string xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_1);
            cadenaRegresar = Stamping.BusinessLayer.ComprobanteXML.generaCadenaOriginal(xsltPath, xml);


            return cadenaRegresar;
        }

        /// <summary>
        /// Works from a new serialization of _document, not validated XML, and passes it on without
        /// trimming or U+FEFF removal.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            string cadenaOriginal = string.Empty;
            string xml = string.Empty;

            xml = FiscalDocumentSerializer.SerializeAccounting_1_3(_document, _controlTag.timeZone);

            cadenaOriginal = GetOriginalString(xml);

            return cadenaOriginal;
        }

        /// <summary>
        /// Yields an empty string for every input.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null, so callers must handle having no TimbreFiscalDigital for this document.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
        #endregion
    }
}
