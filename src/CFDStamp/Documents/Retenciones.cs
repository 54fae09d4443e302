/*
 * Signs and stamps a Retenciones fiscal document. The constructors read the XSLT folder, the
 * stamping URL and the stamp XSLT file name from the "Fiscal" settings, along with the proxy
 * settings. Issue checks the certificate with the password, builds the original string from the
 * validated XML through XSLT, signs it with the private key, and fills Sello, Cert and NumCert.
 * Stamping sends the document to the remote stamping service, or builds a demo stamp, and puts the
 * returned stamp at the head of Complemento. Both methods remove the Addenda while validating and
 * put it back afterwards, so validation and signing never see it. The time zone from the control
 * tag is used for every serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using Stamping.BusinessLayer;
using DSLCommon.Interface;
using DSLCommon;
using DigitalStorage.Documents;
using SaciEntities.Sessions.Etc;
using SaciEntities;
using System.Web.Services.Protocols;
using DigitalStorage;
using SaciConfig;
using CFDStamp.Implement;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace CFDStamp.Documents
{
    public class Retenciones : DocumentRetenciones , CFDStamp.Interface.IFiscalDocument
    {
        /// <summary>
        /// These are set once in the constructors. _pathXSLT is the folder combined with both
        /// kFileNameXSLT1 and _fileNameTimbreFiscalXSLT.
        /// </summary>
        protected readonly string _pathXSLT;
        protected readonly ControlTagSaci _controlTag;
        protected readonly Guid _guidCertificate;
        protected readonly ConnectionSettings _proxy;
        protected readonly string URLStamping;
        protected readonly string _fileNameTimbreFiscalXSLT;

        /// <summary>
        /// Selected by GetOriginalString only when the document version is "1.0".
        /// </summary>
        public const string kFileNameXSLT1 = "retenciones.xslt";

        #region Public Methods and Constructors
        /// <summary>
        /// The two constructors differ only in the base call: this one passes no document, and the
        /// other passes the given one. controlTag must be non-null because its timeZone is read
        /// during the base call.
        /// </summary>
        public Retenciones(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            _pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
            _proxy = ProxyConfiguration.GetProxyConfiguration();
            URLStamping = (string)_config.GetValue("Fiscal", "AppSettings", "URLRetenciones");
            _fileNameTimbreFiscalXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
        }

        public Retenciones(string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.Retenciones document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
            _proxy = ProxyConfiguration.GetProxyConfiguration();
            URLStamping = (string)_config.GetValue("Fiscal", "AppSettings", "URLRetenciones");
            _fileNameTimbreFiscalXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
        }

        public void Issue(string password)
        {
            // The certificate is looked up by the issuer RFC and checked against the password. Any
            // validation errors are joined into one message with code 12001.
            DocumentCertificate documentCertificate = new DocumentCertificate(this._indexName, this._guidCertificate, this._document.Emisor.RFCEmisor);
            documentCertificate.GetDocument();
            ValidateCerResponse resultValidation = documentCertificate.ValidateDocument(password);
            if (resultValidation.HasError)
            {
                throw new ExceptionDSL(resultValidation.GetErrorMessageFromArray(resultValidation.ErrorMessage), "12001");
            }
            else
            {
                DSLCommon.Certificado _certificade = null;
                try
                {
                    // The certificate is read a second time to get the Certificado. Its serial
                    // number goes into NumCert before validation, so that it is part of the
                    // validated XML and of the original string.
                    _certificade = (DSLCommon.Certificado)documentCertificate.GetDocument();
                    this._document.NumCert = _certificade.CertificateInf.SerialNumber;
                }
                catch (Exception ex)
                {
                    Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Retenciones.Issue", null));
                    throw ex;
                }

                DSLCommon.CFDI.RetencionesAddenda addendaRetenciones = new DSLCommon.CFDI.RetencionesAddenda();
                // The Addenda is removed before validation and signing. It is restored at the end
                // only when its Any content is non-null.
                if (this._document.Addenda != null)
                {
                    addendaRetenciones.Any = this._document.Addenda.Any;
                    this._document.Addenda = null;
                }

                // This first validation yields xmlValid, the XML the signature is computed from.
                // Validation errors use code 12023.
                ValidateXMLResponse validateDoc = this.ValidateDocument(this._controlTag.timeZone);
                if (validateDoc.HasError)
                {
                    throw new ExceptionDSL(validateDoc.GetErrorMessageFromArray(validateDoc.ErrorMessage), "12023");
                }
                string xml = validateDoc.xmlValid;

                // Trims the XML and removes any U+FEFF byte-order-mark characters before the XSLT
                // transform.
                string originalStr = this.GetOriginalString(xml.Trim().Replace("\uFEFF", ""));

                // Both temporary file names come from one new guid and are relative paths. The
                // finally block deletes both files whether or not signing succeeded.
                Guid tempFileName = System.Guid.NewGuid();
                string keyFile = tempFileName + ".key";
                string xmlFile = tempFileName + ".xml";
                try
                {
                    string sello = "";
                    // The stored private key is base64-decoded and written to keyFile, because
                    // MakeSignaturePKI takes a key file path and the password, not key bytes.
                    byte[] ar = Convert.FromBase64String(_certificade.LlavePrivada);
                    MakeCert.WriteCertificate(keyFile, ar);

                    DSLCommon.Utilities.FileUtils fUtils = new DSLCommon.Utilities.FileUtils("", xmlFile);
                    fUtils.Write(xml);

                    sello = BLCryptographicService.MakeSignaturePKI(originalStr, (string)keyFile, password);
                    _document.Sello = sello;
                    _document.Cert = _certificade.LlavePublica;
                }
                catch (Exception ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Retenciones.Issue", null));
                    throw ex;
                }
                finally
                {
                    //Eliminar archivos temporales
                    File.Delete(keyFile);
                    File.Delete(xmlFile);
                }

                // Validates again after Sello and Cert are set, so that the signed document is
                // checked in its final form.
                ValidateXMLResponse validateDoc2 = this.ValidateDocument(this._controlTag.timeZone);
                if (validateDoc2.HasError)
                {
                    throw new ExceptionDSL(validateDoc2.GetErrorMessageFromArray(validateDoc2.ErrorMessage), "12023");
                }

                if (addendaRetenciones.Any != null)
                    this._document.Addenda = addendaRetenciones;
            }

        }

        public void Stamping(bool isDemo)
        {
            // Same Addenda handling as in Issue. Here the Addenda is restored inside the final try
            // block, after the stamp is added.
            DSLCommon.CFDI.RetencionesAddenda addendaRetenciones = new DSLCommon.CFDI.RetencionesAddenda();
            if (this._document.Addenda != null)
            {
                addendaRetenciones.Any = this._document.Addenda.Any;
                this._document.Addenda = null;
            }

            ValidateXMLResponse validateDoc = this.ValidateDocument(this._controlTag.timeZone);
            if (validateDoc.HasError)
            {
                throw new ExceptionDSL(validateDoc.GetErrorMessageFromArray(validateDoc.ErrorMessage), "12023");
            }

            string xml = validateDoc.xmlValid;

            // The document is serialized and deserialized into the service's own retenciones
            // class, which converts between two classes with the same XML shape.
            string serializedRetenciones = Serializer.SerializeObject<DSLCommon.CFDI.Retenciones>(_document);

            var serviceControlTag = new CFDStamp.Utilities.GetStampedControlTag().getStampedControlTagRetenciones(_controlTag);
            var comprobante = new RetencionesService.getStampResult();

            if (!isDemo)
            {
                RetencionesService.retenciones _retenciones = Serializer.DeserializeObject<RetencionesService.retenciones>(serializedRetenciones);
                RetencionesService.Britevex _wbTimbrado = new RetencionesService.Britevex();
                // Validar el certificado del servidor de timbrado
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    });

                _wbTimbrado.Url = URLStamping;
                //Configurar Proxy:
                if (_proxy != null)
                {
                    _wbTimbrado.Proxy = new System.Net.WebProxy(_proxy.Server, _proxy.Port);
                    _wbTimbrado.Proxy.Credentials = new NetworkCredential(_proxy.User, _proxy.Password);
                }
                try
                {
                    comprobante = _wbTimbrado.getStamp(_retenciones, serviceControlTag);
                }
                catch (Exception ex)
                {
                    // Reading and logging the SOAP fault detail sits in its own try with an empty
                    // catch, so that a problem there cannot replace the original error.
                    try
                    {
                        if (ex is SoapException)
                        {
                            SoapException sx = ex as SoapException;
                            if (sx.Detail != null)
                            {
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(sx.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                            }
                        }
                    }
                    catch
                    {

                    }

                    // Messages are split on hyphens as "code - text". For example, "42 - bad
                    // input" gives code "42" and text "bad input". Only the first two pieces are
                    // used, so text after a second hyphen is dropped.
                    if (ex.Message.ToString().Contains("-"))
                    {
                        string[] messageCode = ex.Message.ToString().Split('-');
                        string code = messageCode[0].Trim();
                        #region Elimina el timbrado
                        // For code "306", if exactly one stored document in _controlTag.GuidDSL
                        // has this GuidDocument, it is deleted and the deletion attempt is logged.
                        if (code == "306")
                        {
                            IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                            var cfdiStored = digitalStorage.SearchDocument(_controlTag.GuidDSL, @"""guid:" + GuidDocument.ToString() + @"""");
                            if (cfdiStored.rows.Count() == 1)
                            {
                                digitalStorage.DeleteFile(_controlTag.GuidDSL, @"""guid:" + GuidDocument.ToString() + @"""", true);
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry("Se intentó eliminar el CFDI " + GuidDocument.ToString(), "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Information, "DigitalStorage", null));
                            }
                        }
                        #endregion

                        // The code is mapped through DSLErrorConvert. The inner exception passed
                        // on is ex.InnerException, not ex itself.
                        throw new ExceptionDSL(messageCode[1].Trim(), DSLErrorHandler.DSLErrorConvert(code).Code, ex.InnerException);
                    }
                    else
                    {
                        // A message without a hyphen keeps its full text and gets code 1100.
                        throw new ExceptionDSL(ex.Message, "1100", ex.InnerException);
                    }
                }
            }
            else
            {
                // Demo mode makes no network call and uses the fixed stamp from GetTimbreDemo.
                comprobante.TFD = GetTimbreDemo();
            }

            try
            {
                // The Addenda is restored before the validation result is checked, so it is back
                // on the document even when validation fails. Any exception in this block,
                // including the 12023 one, is rethrown as 12498 with only its message.
                this.AddTimbreRetenciones(comprobante.TFD);
                ValidateXMLResponse validateDoc2 = this.ValidateDocument(this._controlTag.timeZone);
                if (addendaRetenciones.Any != null)
                    this._document.Addenda = addendaRetenciones;

                if (validateDoc2.HasError)
                {
                    throw new ExceptionDSL(validateDoc2.GetErrorMessageFromArray(validateDoc2.ErrorMessage), "12023");
                }

            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Stamping", null));
                throw new ExceptionDSL(ex.Message, "12498");
            }
        }

        public string GetOriginalString(string xml)
        {
            string xsltpath = string.Empty;
            // Only version "1.0" selects an XSLT file. Otherwise xsltpath stays empty.
            if (_document.Version == "1.0")
            {
                xsltpath = Path.Combine(_pathXSLT, kFileNameXSLT1);
            }

            string original = ComprobanteXML.generaCadenaOriginal(xsltpath, xml);

            return original;
        }

        public string GetOriginalStringComprobante()
        {
            string xml = string.Empty;
            // Builds the original string from the current in-memory document, serialized with the
            // control tag's time zone, rather than from a validated XML string.
            xml = DSLCommon.FiscalDocumentSerializer.SerializeRetenciones(_document, _controlTag.timeZone);
            return this.GetOriginalString(xml);
        }

        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(this._pathXSLT, this._fileNameTimbreFiscalXSLT), xml);
        }

        /// <summary>
        /// Converts the service's stamp type to the DSLCommon type by serializing it with the time
        /// zone and deserializing the result. It then builds a new list with the stamp first and
        /// the existing Complemento nodes after it: existing [A, B] becomes [stamp, A, B].
        /// Complemento is created if it is missing. Each call adds another stamp node.
        /// </summary>
        private void AddTimbreRetenciones(RetencionesService.TimbreFiscalDigital timbre)
        {
            List<XmlElement> tempNodes = new List<XmlElement>();

            DSLCommon.CFDI.TimbreFiscalDigital timbreFiscal = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital<RetencionesService.TimbreFiscalDigital>(timbre, this._controlTag.timeZone));

            XmlElement timbreFiscalXML = this.GetXMLTimbreFiscal(timbreFiscal);
            tempNodes.Add(timbreFiscalXML);

            if (_document.Complemento != null && _document.Complemento.Any != null && _document.Complemento.Any.Length > 0)
            {
                tempNodes.AddRange(this._document.Complemento.Any);
            }

            if (_document.Complemento == null)
            {
                _document.Complemento = new DSLCommon.CFDI.RetencionesComplemento();
            }

            _document.Complemento.Any = tempNodes.ToArray();
        }

        public XmlElement GetXMLTimbreFiscal(DSLCommon.CFDI.TimbreFiscalDigital timbrado)
        {
            XmlDocument area = new XmlDocument();
            // Each call loads a new XmlDocument. The element returned belongs to that document.
            area.LoadXml(DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital(timbrado, this._controlTag.timeZone));
            return area.DocumentElement;
        }

        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            XmlElement xml = null;
            if (this._document.Complemento != null && this._document.Complemento.Any != null)
            {
                foreach (XmlElement item in this._document.Complemento.Any)
                {
                    // The name check ignores case and accepts the name with or without the tfd
                    // prefix. When several nodes match, the last one wins. When none matches, the
                    // method returns null.
                    switch (item.Name.ToLower())
                    {
                        case "tfd:timbrefiscaldigital":
                            xml = item;
                            break;
                        case "timbrefiscaldigital":
                            xml = item;
                            break;
                        default:
                            break;
                    }
                }
            }

            return xml == null ? null : DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(xml.OuterXml);
        }

        public void FillMetadataAppRetenciones()
        {
            string descripcion = string.Empty;
            var arch = new CFDStamp.Entities.RetencionesDescripciones();
            // The enum value's name has "Item" removed to form the dictionary key, so a value
            // named Item14 gives "14". If the key is not in _descripciones, no metadata is set;
            // otherwise ClaveDescripcion becomes the key, a space and the description.
            string value = _document.CveRetenc.ToString();
            value = value.Replace("Item", "");

            if (arch._descripciones.TryGetValue(value, out descripcion))
            {
                DSLCommon.AdditionalRetenciones app = new DSLCommon.AdditionalRetenciones();
                app.ClaveDescripcion = value + " " + descripcion;
                base.SetMetadataAppRetenciones(app);
            }
        }

        public RetencionesService.TimbreFiscalDigital GetTimbreDemo()
        {
            // Builds a stamp from constant field values only, with no service call, for use by
            // Stamping when isDemo is true.
            RetencionesService.TimbreFiscalDigital timbre = new RetencionesService.TimbreFiscalDigital();
            timbre.selloCFD = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
            timbre.FechaTimbrado = new DateTime(1978, 5, 5);
            timbre.selloSAT = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
            timbre.UUID = "00000000-0000-0000-0000-000000000000";
            timbre.version = "1.0";
            timbre.noCertificadoSAT = "00000000000000000000";

            return timbre;
        }
        #endregion
    }
}
