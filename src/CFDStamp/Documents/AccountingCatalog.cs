/*
 * Signs a chart-of-accounts document (Catalogo_1_1) with a company certificate. PreIssue only
 * validates the document through the base class. Issue validates it, transforms the validated XML
 * with CatalogoCuentas_1_1.xslt into an original string, and checks the stored certificate with
 * the caller's password. It signs that string with a private key that sits in a temporary file
 * only while the signature is made, then writes the certificate serial, signature and public
 * certificate onto _document. A final validation follows, and any exception is logged through
 * Enterprise Library and rethrown.
 */
using System;
using System.Linq;
using System.IO;

using DSLCommon;
using DSLCommon.CFDI;
using DigitalStorage.Documents;
using DigitalStorage;
using SaciEntities.Sessions.Etc;


namespace CFDStamp.Documents
{
    public class AccountingCatalog: DocumentAccountingCatalog, CFDStamp.Interface.IFiscalDocument
    {
        /// <summary>
        /// XSLT folder taken from the Fiscal AppSettings PathXSLT entry; combined with
        /// kFileNameXSLT1_1 in GetOriginalString.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Holds the timeZone used for base construction, validation and serialization.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate id that Issue uses with _document.RFC to find the signing certificate;
        /// assigned only by the overloads that receive it.
        /// </summary>
        protected readonly Guid _guidCertificate;
        public const string kFileNameXSLT1_1 = "CatalogoCuentas_1_1.xslt";

        /// <summary>
        /// The base gets just the index name and document guid, with no document object; _config
        /// comes from the base and is usable once its constructor has finished.
        /// </summary>
        public AccountingCatalog(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        /// <summary>
        /// No certificate id is given, so _guidCertificate stays at its default; Issue needs an
        /// instance built by the overload that receives one.
        /// </summary>
        public AccountingCatalog(string indexName, Guid guidDocument,
            DSLCommon.CFDI.Catalogo_1_1 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
        }

        public AccountingCatalog(string indexName, Guid guidCertificate, Guid guidDocument,
            DSLCommon.CFDI.Catalogo_1_1 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        #region Interface IFiscalDocument Members

        /// <summary>
        /// Runs the base validation and, if it reports errors, throws ExceptionDSL code "12023"
        /// with the messages joined; nothing is modified.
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
                // Enterprise Library entry: category "ExceptionHandling", priority 1, event id 1,
                // Error severity, title "AccountingCatalog.PreIssue".
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                    new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                        DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(exception) + " || " + exception.StackTrace,
                        "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.PreIssue", null));

                throw exception;
            }
        }

        /// <summary>
        /// Produces the signature fields on _document from the certificate that the password
        /// unlocks; "12023" marks validation failures and "12001" marks certificate failures.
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
                // Trimming and removing U+FEFF byte order marks keeps the transform input equal to
                // the validated XML text, minus those characters.
                string cadenaOriginal = GetOriginalString(xml.Trim().Replace("\uFEFF", ""));
                DocumentCertificate documentCertificate = new DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                documentCertificate.GetDocument();
                // The certificate must pass the password check before its private key is decoded
                // or written anywhere.
                ValidateCerResponse responseCert = documentCertificate.ValidateDocument(password);
                if (responseCert.HasError)
                {
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");
                }
                // A new GUID names the temporary .key and .xml files as relative paths, so each
                // call gets its own pair.
                Guid g = Guid.NewGuid();
                string pathName = g + ".key";
                string file = g + ".xml";
                try
                {
                    string sello = "";

                    Certificado cert = (Certificado)documentCertificate.GetDocument();

                    // LlavePrivada is base64 text; the decoded bytes go to the .key file because
                    // MakeSignaturePKI reads the key from a path.
                    byte[] buffer = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathName, buffer);

                    new DSLCommon.Utilities.FileUtils("", file).Write(xml);

                    // The signature covers the original string produced above, created with the
                    // key file and the caller's password.
                    sello = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, pathName, password);

                    // Written only once a signature exists, so a failure earlier in this block
                    // leaves the previous values in place.
                    _document.noCertificado = cert.CertificateInf.SerialNumber;
                    _document.Sello = sello;
                    _document.Certificado = cert.LlavePublica;
                }
                catch (Exception exception)
                {
                    String.Concat(exception.Message, " | ");
                    // Logged as "AccountingCatalog.Issue" and rethrown; the outer handler logs it
                    // a second time.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                        new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                            DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(exception) + " || " + exception.StackTrace,
                            "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.Issue", null));
                    throw exception;

                }
                finally
                {
                    // Always executed, so the key file with the decoded private key is deleted
                    // whether signing succeeded or not; deleting a missing file does not throw.
                    File.Delete(pathName);
                    File.Delete(file);
                }
                // Second validation, now covering noCertificado, Sello and Certificado; failures
                // raise "12023".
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
                        "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.Issue", null));

                throw exception;
            }

        }

        /// <summary>
        /// Combines _pathXSLT with CatalogoCuentas_1_1.xslt, e.g. "C:\Xslt" becomes
        /// "C:\Xslt\CatalogoCuentas_1_1.xslt", and returns the transform result of the XML.
        /// </summary>
        public string GetOriginalString(string xml)
        {
            string cadenaRegresar = string.Empty;


            string xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_1);
            cadenaRegresar = Stamping.BusinessLayer.ComprobanteXML.generaCadenaOriginal(xsltPath, xml);


            return cadenaRegresar;
        }

        /// <summary>
        /// Builds the original string from a fresh serialization of _document rather than from
        /// validated XML; the output is passed on without trimming or U+FEFF removal.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            string cadenaOriginal = string.Empty;
            string xml = string.Empty;

            xml = FiscalDocumentSerializer.SerializeAccountingCatalog(_document, _controlTag.timeZone);
            
            cadenaOriginal = GetOriginalString(xml);

            return cadenaOriginal;
        }

        /// <summary>
        /// Gives an empty string for every input; xml is not read.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Always returns null; callers must not expect a TimbreFiscalDigital here.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
        #endregion
    }
}
