/*
 * Handles a CFDI comprobante from the DocumentCFDI base in two steps: signing and stamping. Issue
 * takes the Addenda off, validates, builds the original string by XSLT, writes the certificate's
 * private key to a temporary file and signs the string with it, then stores the serial number,
 * signature and public key on the document. Stamping validates, sends a serialized copy of the
 * document and a control tag to the stamping web service, or in demo mode builds a timbre from
 * fixed values. It puts that timbre first in Complemento and validates again. GetTimbreFiscal
 * reads the timbre back out of Complemento.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.IO;
using System.Net.Security;
using System.Web.Services.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DigitalStorage.Documents;
using DSLCommon;
using CFDStamp.Utilities;
using DSLCommon.CFDI;
using CFDStamp.Validations;
using DSLCommon.Utilities;

namespace CFDStamp.Documents
{
    public class CFDI : DocumentCFDI, Interface.IFiscalDocument
    {
        protected readonly string _pathXSLT;
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;        
        protected readonly System.Guid _guidCertificate;
        /// <summary>
        /// Read once per instance; when it is not null, Stamping sends the web call through this
        /// proxy with its user and password.
        /// </summary>
        protected readonly SaciConfig.ConnectionSettings _proxy;
        /// <summary>
        /// Address given to the stamping client. It is chosen by application type in the last two
        /// constructors and is an empty string with the first.
        /// </summary>
        protected readonly string URLStamping2;
        protected readonly string _fileNameTimbreFiscalXSLT;
        /// <summary>
        /// When true, Stamping makes no web call. The first constructor always sets it to true.
        /// </summary>
        protected readonly bool _isDemo;
        /// <summary>
        /// Used in the 72-hour date check. The constructors that take it also use it to pick the
        /// service address.
        /// </summary>
        private SaciEntities.Sessions.Type _appType;
        #region Constructors
        /// <summary>
        /// This constructor fixes the type to MTXelsior4, leaves the URL empty and sets demo mode,
        /// so Stamping on such an instance never contacts the service.
        /// </summary>
        public CFDI(string indexName, System.Guid guidCertificate, System.Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
            this._proxy = SaciConfig.ProxyConfiguration.GetProxyConfiguration();
            this._appType = SaciEntities.Sessions.Type.MTXelsior4;

            this.URLStamping2 = string.Empty;
            this._fileNameTimbreFiscalXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");

            this._isDemo = true;
        }

        public CFDI(string indexName, System.Guid guidCertificate, System.Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag, bool isDemo, SaciEntities.Sessions.Type appType)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
            this._proxy = SaciConfig.ProxyConfiguration.GetProxyConfiguration();
            this._appType = appType;
            // NominasOnLine reads URLNominas. Every other application type reads URLAdminPAQ.
            if (appType == SaciEntities.Sessions.Type.NominasOnLine)
            {
                this.URLStamping2 = (string)_config.GetValue("Fiscal", "AppSettings", "URLNominas");
            }
            else
            {
                this.URLStamping2 = (string)_config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");
            }
            this._fileNameTimbreFiscalXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");

            this._isDemo = isDemo;
        }

        public CFDI(string indexName, System.Guid guidCertificate, System.Guid guidDocument, DSLCommon.CFDI.Comprobante document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag,bool isDemo, SaciEntities.Sessions.Type appType)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
            this._proxy = SaciConfig.ProxyConfiguration.GetProxyConfiguration();
            this._appType = appType;
            if (appType == SaciEntities.Sessions.Type.NominasOnLine)
            {
                this.URLStamping2 = (string)_config.GetValue("Fiscal", "AppSettings", "URLNominas");
            }
            else
            {
                this.URLStamping2 = (string)_config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");
            }
            this._fileNameTimbreFiscalXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
            this._isDemo = isDemo;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Throws ExceptionDSL 12023 when the document fails validation and 12001 when the
        /// certificate fails the password check. On any exception the Addenda remains detached.
        /// </summary>
        public void Issue(string password)
        {
            DSLCommon.CFDI.ComprobanteAddenda addenda = new DSLCommon.CFDI.ComprobanteAddenda();

            // The Addenda is taken off before validation so the validated XML and the original
            // string are built without it. It is restored only after signing succeeds.
            if (this._document.Addenda != null)
            {
                addenda.Any = this._document.Addenda.Any;
                this._document.Addenda = null;
            }
            
            ValidateXMLResponse vxr = this.ValidateDocument(this._controlTag.timeZone);

            if (vxr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023");
                throw exDSL;
            }

            string xmlValid = vxr.xmlValid;
            string cadenaOriginal = this.GetOriginalString(xmlValid.Trim().Replace(((char)65279).ToString(), ""));

            DocumentCertificate doc = new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, this._document.Emisor.rfc);            
            // This record supplies the base64 private key, the certificate serial number and the
            // public key used below.
            Certificado cer = (Certificado)doc.GetDocument();

            ValidateCerResponse vcr = doc.ValidateDocument(password);

            if (vcr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vcr.GetErrorMessageFromArray(vcr.ErrorMessage), "12001");
                throw exDSL;
            }

            // A new GUID gives this call its own .key and .xml file names. Both are relative, so
            // they resolve against the process's current directory.
            Guid guidFile = Guid.NewGuid();
            string fileKey = guidFile + ".key";
            string fileXml = guidFile + ".xml";
            try
            {
                string signature = "";
                // The private key is stored as base64. It is decoded and written to the .key file,
                // because MakeSignaturePKI takes the key as a file path plus the password.
                byte[] llavePrivada = System.Convert.FromBase64String(cer.LlavePrivada);

                MakeCert.WriteCertificate(fileKey, llavePrivada);
                (new FileUtils("", fileXml)).Write(xmlValid);
                signature = global::Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, fileKey, password);

                // The seal fields are set only after a signature has been produced. Any exception
                // in this block is logged and rethrown, so the fields stay unchanged.
                this._document.noCertificado = cer.CertificateInf.SerialNumber;
                this._document.sello = signature;
                this._document.certificado = cer.LlavePublica;
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "CFDI.Issue", null));
                throw ex;
            }
            finally
            {
                // Runs whether signing succeeded or failed. File.Delete does not throw for a
                // missing file, so a failure before either file was written raises no second error
                // here.
                File.Delete(fileKey);
                File.Delete(fileXml);
            }

            // Puts the saved Addenda content back only when there was some. A document without an
            // Addenda stays without one.
            if (addenda.Any != null)
            {
                _document.Addenda = addenda;
            }

        }

        /// <summary>
        /// Throws ExceptionDSL 12023 on a failed validation. Service failures are translated as
        /// described below, and any other failure while adding the timbre becomes 12498. The
        /// Addenda is held aside the same way as in Issue.
        /// </summary>
        public void Stamping()
        {
            DSLCommon.CFDI.ComprobanteAddenda addenda = new DSLCommon.CFDI.ComprobanteAddenda();

            if (this._document.Addenda != null)
            {
                addenda.Any = this._document.Addenda.Any;
                this._document.Addenda = null;
            }

            
            // This validation runs without the Addenda, and the XML copy sent to the service is
            // made from the document in that state.
            ValidateXMLResponse vxr = this.ValidateDocument(this._controlTag.timeZone);

            if (vxr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023");
                throw exDSL;
            }

            string xmlValid = vxr.xmlValid;

            // DSL
            CFDStamp.Stamping2.Comprobante comprobante = Serializer.DeserializeObject<CFDStamp.Stamping2.Comprobante>(Serializer.SerializeObject(this._document));

            // Saci
            CFDStamp.Stamping2.ControlTag contrlTag = new CFDStamp.Utilities.GetStampedControlTag().getStampedControlTag(this._controlTag);

            // Created empty so the demo branch can fill its TFD directly. In live mode it is
            // replaced by the service result.
            CFDStamp.Stamping2.getStampResult respStamping = new CFDStamp.Stamping2.getStampResult();

            if (!_isDemo)
            {
                CFDStamp.Stamping2.Britevex cp = new CFDStamp.Stamping2.Britevex();

                // ServicePointManager is process-wide, so this callback governs every later HTTPS
                // connection in the process. It accepts a server certificate only when there are
                // no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback =
                delegate(Object parent, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                cp.Url = URLStamping2;//URL para Stamping y Nominas en OnLine
                // Without proxy settings the client keeps its default proxy behaviour.
                if (this._proxy != null)
                {
                    cp.Proxy = new System.Net.WebProxy(this._proxy.Server, this._proxy.Port);
                    cp.Proxy.Credentials = new System.Net.NetworkCredential(this._proxy.User, this._proxy.Password);
                }

                try
                {
                    //Stamping
                    respStamping = cp.getStamp(comprobante, contrlTag);
                }
                catch (Exception ex)
                {
                    // SOAP fault detail is logged in its own try with an empty catch, so a logging
                    // failure cannot replace the exception being handled.
                    try
                    {
                        if (ex is SoapException)
                        {
                            SoapException exs = ex as SoapException;
                            if (exs.Detail != null)
                            {
                                Logger.Write(new LogEntry(exs.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                            }
                        }
                    }
                    catch { }
                    // A message of the form code-text is split on hyphens. For example, "301 - bad
                    // data" gives code text "301", converted through DSLErrorConvert, and message
                    // "bad data". Only the first two parts are used, so any text after a second
                    // hyphen is dropped.
                    if (ex.Message.ToString().Contains("-"))
                    {
                        string[] arrayMessageEx = ex.Message.ToString().Split('-');
                        string messageEx = arrayMessageEx[0].Trim();
                        throw new DSLCommon.ExceptionDSL(arrayMessageEx[1].Trim(), DSLCommon.DSLErrorHandler.DSLErrorConvert(messageEx).Code,ex.InnerException);
                    }
                    else
                    {
                        // A message without a hyphen keeps its full text under code 1100.
                        throw new DSLCommon.ExceptionDSL(ex.Message, "1100",ex.InnerException);
                    }
                }
            }
            else
            {
                // In demo mode the timbre is built from fixed literal values, with no network
                // call.
                respStamping.TFD = new CFDStamp.Stamping2.TimbreFiscalDigital();
                respStamping.TFD.selloCFD = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
                respStamping.TFD.FechaTimbrado = DateTime.Parse("1978-05-05");
                respStamping.TFD.selloSAT = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
                respStamping.TFD.UUID = "00000000-0000-0000-0000-000000000000";
                respStamping.TFD.version = "1.0";
                respStamping.TFD.noCertificadoSAT = "00000000000000000000";
            }
            
            try
            {
                // The timbre is added before the revalidation, so the validation covers the
                // stamped document.
                this.AddTimbreCFDI(respStamping.TFD);

                vxr = this.ValidateDocument(this._controlTag.timeZone);
                
                // The Addenda is restored before the error check, so it is back even when this
                // validation fails. If AddTimbreCFDI throws, the Addenda is not restored.
                if (addenda.Any != null)
                {
                    _document.Addenda = addenda;
                }

                if (vxr.HasError)
                {
                    DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023");
                    throw exDSL;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Stamping", null));
                // An ExceptionDSL is rethrown unchanged, which keeps its code. Any other exception
                // is logged and wrapped with code 12498.
                if (ex is ExceptionDSL)
                    throw;
                throw new ExceptionDSL(ex.Message, "12498", ex);
            }
        }

        public string GetOriginalString(string xml)
        {
            // Same transform as in CFD, but flagged as MetadataType.CFDI.
            return Utilities.ComprobanteXML.GetCadenaOriginal(this._pathXSLT, xml, this._document.version,MetadataType.CFDI);
        }

        public string GetOriginalStringComprobante()
        {
            string xml = string.Empty;

            xml = FiscalDocumentSerializer.SerializeComprobante(this._document, this._controlTag.timeZone);

            return this.GetOriginalString(xml);
        }

        public string GetOriginalStringTimbreFiscal(string xml)
        {
            string cadenaOriginalFinal = string.Empty;

            // The timbre's original string uses a separate stylesheet: the configured folder
            // combined with the fileNameTimbreFiscalXSLT setting.
            cadenaOriginalFinal = ComprobanteXML.generaCadenaOriginal(Path.Combine(this._pathXSLT, this._fileNameTimbreFiscalXSLT), xml);
            return cadenaOriginalFinal;
        }

        /// <summary>
        /// Metodo que valida que no se emita un CFDI con mas de 72 horas de retraso
        /// </summary>
        public bool Validate72hrs(int offset)
        {
            // The check receives the document date, the application type and the caller's offset.
            // The method returns true or throws ExceptionDSL 12027 with the converted message, so
            // callers never receive false.
            bool retVal = CFDStamp.Validations.Validate72hrs.validaFechaEmisionMenorServidorYMenor72H(this._document.fecha, this._appType,offset);
            if (!retVal)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12027").SaciMessage,"12027");                
            }
            return retVal;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// The service's timbre type is converted to the DSLCommon type by serializing it with the
        /// control tag's time zone and deserializing the result, then turned into an XmlElement.
        /// The timbre always goes first and the existing Complemento elements follow. Calling this
        /// twice therefore puts a second timbre in front of the first.
        /// </summary>
        private void AddTimbreCFDI(CFDStamp.Stamping2.TimbreFiscalDigital timbre)
        {
            List<XmlElement> elements = new List<XmlElement>();
            // DSL
            DSLCommon.CFDI.TimbreFiscalDigital dslTimbre = DSLCommon.Serializer.DeserializeObject <DSLCommon.CFDI.TimbreFiscalDigital>(
                DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital<CFDStamp.Stamping2.TimbreFiscalDigital>(timbre, this._controlTag.timeZone));
            XmlElement element = this.GetXMLTimbreFiscal(dslTimbre);

            elements.Add(element);

            if (this._document.Complemento != null && this._document.Complemento.Any != null && this._document.Complemento.Any.Length > 0)
            {
                elements.AddRange(this._document.Complemento.Any);
            }

            // Complemento is created only when absent, so existing complement elements are kept
            // after the timbre.
            if (this._document.Complemento == null)
            {
                this._document.Complemento = new DSLCommon.CFDI.ComprobanteComplemento();
            }

            this._document.Complemento.Any = elements.ToArray();
        }

        /// <summary>
        /// Serializes the timbre with the control tag's time zone, loads the text into a new
        /// XmlDocument and returns its root element. That element belongs to the XmlDocument.
        /// </summary>
        public System.Xml.XmlElement GetXMLTimbreFiscal(DSLCommon.CFDI.TimbreFiscalDigital timbrado)
        {
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital(timbrado, this._controlTag.timeZone));

            return doc.DocumentElement;
        }
        
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            XmlElement element = null;
            if (this._document.Complemento != null && this._document.Complemento.Any != null)
            {
                // break only leaves the switch, so the loop visits every element and the last
                // match wins. Names are compared in lowercase, with or without the tfd prefix.
                foreach (XmlElement xmlElement in this._document.Complemento.Any)
                {
                    switch (xmlElement.Name.ToLower())
                    {
                        case "tfd:timbrefiscaldigital":
                            {
                                element = xmlElement;
                                break;
                            }
                        case "timbrefiscaldigital":
                            {
                                element = xmlElement;
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            
            // Returns null when Complemento is missing or holds no matching element. Otherwise it
            // deserializes the matched element's outer XML.
            return element == null ? null : DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(element.OuterXml);
        }
        #endregion
    }

}
