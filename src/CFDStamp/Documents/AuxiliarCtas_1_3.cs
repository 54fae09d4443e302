/*
 * Signs an AuxiliarCtasSACI_1_3 document as an IFiscalDocument, using the AuxiliarCtas_1_2.xslt
 * stylesheet to build the string that gets signed. Issue validates through the base and builds the
 * original string from the validated XML. It then gets the certificate from whichever storage the
 * company index reports and checks the password. Next it signs through temporary key and XML
 * files, fills noCertificado, Sello and Certificado on _document, and validates again. PreIssue
 * runs only the first validation, and each method logs every error before rethrowing it.
 */
using System.IO;
using System;
using System.Diagnostics;
using DigitalStorage;
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Stamping.BusinessLayer;
using CFDStamp.Interface;
using SaciEntities.Sessions.Etc;
using SaciEntities.Sessions;

using StorageBaseEntities;
using DigitalStorage.Documents;

namespace CFDStamp.Documents
{
    /// <summary>
    /// Relies on base members: _config for settings, _indexName and _document for the certificate
    /// lookup, and ValidateDocument for every check.
    /// </summary>
    public class AuxiliarCtas_1_3 : DocumentAuxiliarCtas_1_3, IFiscalDocument
    {
        /// <summary>
        /// Despite the constant's name, the file it holds is AuxiliarCtas_1_2.xslt, which
        /// GetOriginalString joins to _pathXSLT.
        /// </summary>
        public const string kFileNameXSLT1_1 = "AuxiliarCtas_1_2.xslt";
        protected readonly string _pathXSLT;
        protected readonly ControlTagSaci _controlTag;
        protected readonly Guid _guidCertificate;

        /// <summary>
        /// Key passed to StorageTypeList.getActualStorageName when Issue chooses where the
        /// certificate is read from.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";

        /// <summary>
        /// controlTag must not be null, because its timeZone is read while the base constructor is
        /// called.
        /// </summary>
        public AuxiliarCtas_1_3(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument,controlTag.timeZone)
        {
            _pathXSLT = Convert.ToString(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"));
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// This overload does not set _guidCertificate, which both certificate lookups in Issue
        /// depend on.
        /// </summary>
        public AuxiliarCtas_1_3(string indexName, Guid guidDocument, AuxiliarCtasSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document,controlTag.timeZone)
        {
            _pathXSLT = Convert.ToString(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"));
            _controlTag = controlTag;
        }

        public AuxiliarCtas_1_3(string indexName, Guid guidCertificate, Guid guidDocument, AuxiliarCtasSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = Convert.ToString(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"));
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Runs only the base validation, so document errors appear before any certificate work.
        /// </summary>
        public void PreIssue()
        {
            try
            {
                ValidateXMLResponse response = base.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023"); // Invalid XML
            }
            catch (Exception e)
            {
                string msgErrorMsg = e.Message + " | ";
                // The log title is AuxiliarCtas.PreIssue, so entries from this class cannot be
                // told apart from those of the AuxiliarCtas class by title alone.
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, "AuxiliarCtas.PreIssue", null));
                throw e;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: validate, build the original string, load and check the
        /// certificate, sign, fill _document, then validate again. Any failure stops the remaining
        /// steps.
        /// </summary>
        public void Issue(string password)
        {
            try
            {
                ValidateXMLResponse validateXMLResponse = base.ValidateDocument(_controlTag.timeZone);
                if (validateXMLResponse.HasError)
                    throw new ExceptionDSL(validateXMLResponse.GetErrorMessageFromArray(validateXMLResponse.ErrorMessage), "12023"); // Invalid XML
                            
                string xml = validateXMLResponse.xmlValid;
                // Trims the XML and drops any U+FEFF byte order mark, so neither reaches the
                // transform that produces the signed string.
                string strCadOriginal = GetOriginalString(xml.Trim().Replace("\uFEFF", ""));

                // Both storage branches below replace this response and the certificate.
                ValidateCerResponse validateChainResponse = new ValidateCerResponse();

                Certificado certificado = new Certificado();

                // The storage name for the company key is compared exactly and case-sensitively:
                // only Lucene takes this branch, and any other value, even lucene, goes to the
                // else branch.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate documentCertificate = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                    certificado = (Certificado)documentCertificate.GetDocument();
                    validateChainResponse = documentCertificate.ValidateDocument(password);
                }
                else
                {
                    // Loads the complete certificate without a session, then wraps the loaded
                    // Certificado so the password is checked against it.
                    certificado = new DigitalStorage.DigitalStorage().getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), _document.RFC);
                    validateChainResponse = new StorageBaseEntities.DocumentCertificate(_indexName, _guidCertificate, _document.RFC, certificado).ValidateDocument(password);
                }



                // Both branches reach this single check, so a wrong password fails the same way
                // whichever storage is used.
                if (validateChainResponse.HasError)
                    throw new ExceptionDSL(validateChainResponse.GetErrorMessageFromArray(validateChainResponse.ErrorMessage), "12001");//Invalid certificate chain

                // Both temporary names share one new Guid, for example g.key and g.xml, so
                // concurrent Issue calls do not overwrite each other's files.
                Guid guidFile = Guid.NewGuid();
                string strFileKeyPEM = guidFile + ".key";
                string strFileXML = guidFile + ".xml";
                try
                {
                    string strSignature = "";

                    // Certificado was loaded before this try, so this catch handles only failures
                    // in decoding, writing files, signing and setting fields.
                    byte[] btPrivateKey = Convert.FromBase64String(certificado.LlavePrivada);

                    MakeCert.WriteCertificate(strFileKeyPEM, btPrivateKey);

                    FileUtils fileUtil = new FileUtils("", strFileXML);
                    fileUtil.Write(xml);

                    // Signs strCadOriginal with the key file and the same password used for
                    // validation.
                    strSignature = BLCryptographicService.MakeSignaturePKI(strCadOriginal, strFileKeyPEM, password);

                    // Runs only after signing succeeds, so a failed signature leaves the fields of
                    // _document unchanged.
                    _document.noCertificado = certificado.CertificateInf.SerialNumber;

                    _document.Sello = strSignature;

                    _document.Certificado = certificado.LlavePublica;
                }
                catch (Exception e)
                {
                    string msgErrorMsg = e.Message + " | ";
                    Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, "AuxiliarCtas.Issue", null));
                    throw e;
                }
                finally
                {
                    // Deletes the decoded key on every path; File.Delete does not throw for a file
                    // that was never written.
                    File.Delete(strFileKeyPEM);
                    File.Delete(strFileXML);
                }

                // Validates again now that _document carries the signature fields.
                ValidateXMLResponse response = base.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023"); // Invalid XML
            }
            catch (Exception e)
            {
                string msgErrorMsg = e.Message + " | ";
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, "AuxiliarCtas.Issue", null));
                throw e;
            }
        }

        /// <summary>
        /// The path is Path.Combine(_pathXSLT, kFileNameXSLT1_1), so a folder xslt gives
        /// xslt\AuxiliarCtas_1_2.xslt on Windows.
        /// </summary>
        public string GetOriginalString(string xml)
        {
            string strOriginalString = string.Empty;

            strOriginalString = ComprobanteXML.generaCadenaOriginal(Path.Combine(_pathXSLT, kFileNameXSLT1_1), xml);
            return strOriginalString;

        }

        /// <summary>
        /// Serializes the current _document with the control tag's time zone; it neither validates
        /// nor strips a byte order mark.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            string strXMLDocument = string.Empty;
            strXMLDocument = FiscalDocumentSerializer.SerializeAuxiliarCtas_1_3(_document,_controlTag.timeZone);
            return GetOriginalString(strXMLDocument);
        }

        /// <summary>
        /// Returns an empty string whatever xml is passed.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null, so callers must not dereference the result.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
