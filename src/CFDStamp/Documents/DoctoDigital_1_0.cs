/*
 * Signs a DoctoDigital_1_0 document held by its DocumentDoctoDigital_1_0 base. Issue validates the
 * document, builds its original string with the DoctoDigital_1_0.xslt stylesheet, and loads the
 * signer's certificate from Lucene or from the other storage, depending on the company's
 * configured storage. It checks the password, writes the private key to a temporary file, signs
 * with "sha2" and stores NumCert, Firma and Cert before validating again. Errors anywhere in Issue
 * are logged and rethrown. The timbre members of the shared interface return empty values for this
 * type.
 */
using System;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DigitalStorage.Documents;
using DSLCommon;
using DSLCommon.CFDI;
using CFDStamp.Utilities;
using CFDStamp.Stamping2;
using CFDStamp.Validations;
using DigitalStorage;
using StorageBaseEntities;

namespace CFDStamp.Documents
{
    public class DoctoDigital_1_0 : DocumentDoctoDigital_1_0, Interface.IFiscalDocument
    {
        protected readonly string _pathXSLT;
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;
        protected readonly System.Guid _guidCertificate;
        /// <summary>
        /// File name joined to the configured folder when the original string is built.
        /// </summary>
        public const string kFileNameXSLT = "DoctoDigital_1_0.xslt";

        /// <summary>
        /// Category name passed to the storage lookup that decides where certificates are read
        /// from.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";

        #region Constructors

        public DoctoDigital_1_0(string indexName, System.Guid guidCertificate, System.Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Only this constructor leaves _pathXSLT and _guidCertificate at their defaults.
        /// Path.Combine throws ArgumentNullException for a null path, so Issue and
        /// GetOriginalString need an instance built by another constructor.
        /// </summary>
        public DoctoDigital_1_0(string indexName, System.Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0 document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._controlTag = controlTag;
        }        
       

        public DoctoDigital_1_0(string indexName, System.Guid guidCertificate, System.Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0 document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Throws ExceptionDSL 12023 on failed validation and 12001 on a failed certificate check.
        /// The outer catch logs every exception before rethrowing it, so an error in the signing
        /// block is logged by both handlers.
        /// </summary>
        public void Issue(string password)
        {
            try
            {
                ValidateXMLResponse vxr = this.ValidateDocument(this._controlTag.timeZone);

                if (vxr.HasError)
                {
                    DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023");
                    throw exDSL;
                }

                string xmlValid = vxr.xmlValid;
                string cadenaOriginal = this.GetOriginalString(xmlValid.Trim().Replace(((char)65279).ToString(), ""));

                // The legal representative's RFC is used when the Emisor has a representative.
                // Otherwise the Emisor's own RFC identifies the certificate.
                string rfcRepLegal = this._document.Emisor.ERepresentanteLegal != null ? this._document.Emisor.ERepresentanteLegal.ERFCRep : this._document.Emisor.ERFC;
                ValidateCerResponse vcr = new ValidateCerResponse();
                Certificado cer = new Certificado();
                // When the company's current storage name is exactly "Lucene", the certificate is
                // read and validated through the DigitalStorage document class. Any other name
                // goes through the DigitalStorage service.
                if (StorageTypeList.getActualStorageName(this._indexName, STR_COMPANY,false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate doc = new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, rfcRepLegal);
                    cer = (Certificado)doc.GetDocument();
                    vcr = doc.ValidateDocument(password);
                }
                else
                {
                    DigitalStorage.DigitalStorage digital = new DigitalStorage.DigitalStorage();
                    // Loads the complete certificate without a session, then wraps it in a
                    // StorageBaseEntities document so the password can be validated the same way
                    // as in the Lucene branch.
                    cer = digital.getCertificateCompleteWOSession(this._indexName, this._guidCertificate.ToString(),rfcRepLegal);
                    StorageBaseEntities.DocumentCertificate doc = new StorageBaseEntities.DocumentCertificate(this._indexName, this._guidCertificate, rfcRepLegal, cer);
                    doc.GetDocument();
                    vcr = doc.ValidateDocument(password);
                }
                if (vcr.HasError)
                {
                    DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vcr.GetErrorMessageFromArray(vcr.ErrorMessage), "12001");
                    throw exDSL;
                }

                #region Sello
                // A new GUID gives each call its own temporary file names in the current
                // directory. The finally block deletes both files whether signing succeeds or
                // fails.
                Guid guidFile = Guid.NewGuid();
                string fileKey = guidFile + ".key";
                string fileXml = guidFile + ".xml";
                try
                {
                    string signature = "";
                    byte[] llavePrivada = System.Convert.FromBase64String(cer.LlavePrivada);

                    MakeCert.WriteCertificate(fileKey, llavePrivada);
                    (new DSLCommon.Utilities.FileUtils("", fileXml)).Write(xmlValid);
                    // Unlike CFDI, this call passes "sha2" to choose the signature algorithm.
                    signature = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, fileKey, password,"sha2");

                    // These fields are set only after a signature was produced. A failure leaves
                    // them unchanged.
                    this._document.NumCert = cer.CertificateInf.SerialNumber;
                    this._document.Firma = signature;
                    this._document.Cert = cer.LlavePublica;
                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                    Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DoctoDigital.Issue", null));
                    throw ex;
                }
                finally
                {
                    File.Delete(fileKey);
                    File.Delete(fileXml);
                }
                #endregion

                // The second validation covers the document with its new NumCert, Firma and Cert
                // values.
                vxr = this.ValidateDocument(this._controlTag.timeZone);

                if (vxr.HasError)
                {
                    DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023");
                    throw exDSL;
                }
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DoctoDigital.Issue", null));
                throw ex;
            }
        }

        public string GetOriginalString(string xml)
        {
            string cadenaOriginalFinal = string.Empty;
            // Folder and fixed stylesheet name are combined for every call. A null _pathXSLT makes
            // Path.Combine throw.
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(this._pathXSLT, kFileNameXSLT), xml);            
        }

        public string GetOriginalStringComprobante()
        {
            string xml = string.Empty;

            // Serializes the current document, including any signature fields already set, with
            // the control tag's time zone.
            xml = FiscalDocumentSerializer.SerializeDoctoDigital_1_0(this._document, this._controlTag.timeZone);

            return this.GetOriginalString(xml);
        }

        public string GetOriginalStringTimbreFiscal(string xml)
        {
            // Returns an empty string for any input.
            return "";
        }
        
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            // Always returns null.
            return null;
        }
        #endregion
    }
}
