/*
 * Prepares, signs and stamps one fiscal XML document whose id, XML, type, certificate and session
 * values come from a shared DocumentParameters object. The constructor picks either the
 * Lucene-backed or the other storage entity for the document and loads per-type settings from
 * StampDocument.config, which every later method reads. The working XML lives in the
 * "document"/"xml" parameter. Issue and Stamp overwrite that parameter in place, so the string
 * getters see whatever step ran last. Issue inserts certificate data, validates, signs the
 * original string and stores the sealed XML. Stamp then sends it to the PAC service, or builds a
 * demo stamp, and embeds the returned TFD node.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DSLCommon;
using Stamping.BusinessLayer;
using System.IO;
using PSRDD;
using CFDStamp;
using CFDStamp.Utilities;
using Validator;
using SaciConfig;
using System.Xml;
using DigitalStorage.Documents;
using StorageBaseEntities;
using DigitalStorage;
using System.Xml.Serialization;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;


namespace CFDStamp.DoctoDigital
{
   public class DoctoBase
   {
      /// <summary>
      /// Proxy settings read once at construction; Stamp builds a proxied REST client only when
      /// this is non-null.
      /// </summary>
      readonly protected ConnectionSettings _proxy;
      private DocumentParameters _paramsBase;
      /// <summary>
      /// Typed dynamic because it holds either DigitalStorage.Documents.DocumentComprobante or
      /// StorageBaseEntities.DocumentComprobante, and the shown code never uses them through a
      /// common type. Calls such as SetMetadata and SetDocument are bound at run time, so a member
      /// missing on one of the two types fails only when it is called.
      /// </summary>
      private dynamic _comprobante;
      private string _indexName;
      /// <summary>
      /// Settings for the current document type. Every section/key lookup in this class goes
      /// through it, including XSLT paths, seal attribute names, XPath values and PAC service
      /// settings.
      /// </summary>
      private DocumentConfigItems configManager;
      /// <summary>
      /// The four characters below delimit the parts of the status and error strings that Stamp
      /// builds from PAC responses; changing one changes the format of those strings.
      /// </summary>
      private readonly string separadorInterValues = "▓"; //ALT178
      private readonly string separador = "⌂";   //ALT127
      private readonly string separadorLicencia = "▄";   //ALT220
      private readonly string captchaIdentifier = "█";   //ALT219

      /// <summary>
      /// Section names used when reading DocumentParameters. "company" is also passed to
      /// StorageTypeList when choosing the storage backend.
      /// </summary>
      private const string STR_COMPANY = "company";
      private const string STR_SESSION = "session";

      public DoctoBase(DocumentParameters paramsBase)
      {
         _paramsBase = paramsBase;
         _proxy = ProxyConfiguration.GetProxyConfiguration();
         // The session index name is kept because every storage lookup and status write in this
         // class is keyed by it.
         _indexName = _paramsBase.GetParameterValue(STR_SESSION, "indexname");
         // The storage name for this index decides which entity class backs the document. Issue
         // and Stamp repeat the same check, so all of them depend on the exact string "Lucene".
         if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
         {
            // The document id must be a valid GUID string; new Guid throws FormatException
            // otherwise, and no object is built.
            _comprobante = new DigitalStorage.Documents.DocumentComprobante(_indexName, new Guid(_paramsBase.GetParameterValue("document", "id")), _paramsBase.GetParameterValue("document", "xml"));
            // When the caller sent no XML, or only whitespace, the stored document is fetched into
            // the parameter, so every later method works on real text.
            if (String.IsNullOrWhiteSpace(_paramsBase.GetParameterItem("document", "xml").Value))
               _paramsBase.GetParameterItem("document", "xml").Value = _comprobante.GetDocument(); 
         }
         else
         {
            // The non-Lucene entity also needs the session id.
            _comprobante = new StorageBaseEntities.DocumentComprobante(_indexName, new Guid(_paramsBase.GetParameterValue("document", "id")),
                                  _paramsBase.GetParameterValue(STR_SESSION, "id"), _paramsBase.GetParameterValue("document", "xml"));
            if (String.IsNullOrWhiteSpace(_paramsBase.GetParameterItem("document", "xml").Value))
               _paramsBase.GetParameterItem("document", "xml").Value = _comprobante.GetDocument(); 
         }
         
         // Must succeed before any other method is used, since all of them read configManager.
         configManager = new DocumentConfigItems();
         configManager.LoadConfigItems("StampDocument.config", _paramsBase.GetParameterValue("document", "type"));
      }
      
      public ValidateXMLResponse ValidateDocument()
      {
          // Node paths listed under "invalidnodes" are collected in configuration order.
          List<string> invalidNodes = new List<string>();
          foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("invalidnodes"))
          {
              invalidNodes.Add(conf.Value);
          }

          // The stripped text only goes to the validator; the "document"/"xml" parameter is not
          // reassigned here.
          XmlDocumentManager xmlManager = new XmlDocumentManager(_paramsBase.GetParameterValue("document", "xml"));
          ValidateComprobanteSchema validatorProvider = new ValidateComprobanteSchema();
          return validatorProvider.ValidaComprobante(xmlManager.removeInvalidNode(invalidNodes));
      }

      public void SetAdditionalMetadata()
      {
          try
          {
              // Application metadata taken from the parameters is pushed before the document's own
              // metadata.
              if (_paramsBase != null)
              {
                  _comprobante.SetMetadataApp(_paramsBase);
                  _comprobante.SetMetadata();
              }
          }
          catch (Exception ex)
          {
              // Any failure is logged with its full detail and rethrown as ExceptionDSL code
              // 12109, wrapping the original exception.
              Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex), "ExceptionHandling", 1, 1, TraceEventType.Error, "SetAdditionalMetadata", null));
              throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", ex);
          }
      }

      private string getXSLTTimbre(string version = "")
      {
         // Prefixes the application base directory to the XSLT path configured for the given TFD
         // version.
         return AppDomain.CurrentDomain.BaseDirectory + configManager.GetConfigItemValue("xsltpathtimbre", version);
      }

      private string getXSLT(string version = "3.3")
      {
         // The "3.3" default applies only when no argument is passed. GetOriginalStringComprobante
         // always passes its detected version, even when that version is empty.
         return AppDomain.CurrentDomain.BaseDirectory + configManager.GetConfigItemValue("xsltpath", version);
      }

      public string GetOriginalStringComprobante()
      {
          XmlDocumentManager xmlManager = new XmlDocumentManager(_paramsBase.GetParameterValue("document", "xml"));

          //ALT - INICIO
          string version = string.Empty;
          // Tries each configured version XPath in order, and the first non-empty attribute wins.
          // If none matches, the empty string is passed on as the version.
          foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("versionpath"))
          {
              version = xmlManager.getAttribute(conf.Value);
              if (!string.IsNullOrEmpty(version)) break;
          }
          //ALT - FIN

          return ComprobanteXML.generaCadenaOriginal(getXSLT(version), _paramsBase.GetParameterValue("document", "xml").Replace("\uFEFF", "")); //se elimina BOM
      }
      public string rfcDocument()
      {
         // Reads the RFC value from the XML through the XPath under doctokeystoseal/rfcpath. The
         // path must match a node, and XmlNode.Value is null for element nodes, so the path has to
         // select an attribute or text node. Issue passes the result to the certificate entity.
         XmlDocument xmlDocument = new XmlDocument();
         xmlDocument.LoadXml(_paramsBase.GetParameterValue("document", "xml"));
         return xmlDocument.SelectSingleNode(configManager.GetConfigItemValue("doctokeystoseal", "rfcpath")).Value;      
      }

      private string digestAlgorithm()
      {
          // Algorithm name handed to MakeSignaturePKI when signing the original string.
          return configManager.GetConfigItemValue("document", "digestalgorithm"); 
      }

      public void Issue()
      {
         // A fresh GUID names the temporary key file, so separate calls never share a path. The
         // finally block deletes both derived names whether or not signing succeeded.
         Guid guid = Guid.NewGuid();
         string pathKey = guid + ".key";
         string pathCer = guid + ".xml";
         try
         { 
            ValidateXMLResponse validateBody = null;
            ValidateCerResponse validateCer =  new ValidateCerResponse();
            Certificado cer = new Certificado();
			 
            // Same storage switch as the constructor. The Lucene entity returns the certificate
            // itself. The other branch fetches it from DigitalStorage by session and certificate
            // id and hands it to the entity for password validation.
            if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
            {
               DigitalStorage.Documents.DocumentCertificate documentCertificate = new DigitalStorage.Documents.DocumentCertificate(_indexName, new Guid(_paramsBase.GetParameterValue("certificate", "id")),rfcDocument());
               cer = (Certificado)documentCertificate.GetDocument();
               validateCer = (ValidateCerResponse)documentCertificate.ValidateDocument(_paramsBase.GetParameterValue("certificate", "password"));
            }
            else
            {
               DigitalStorage.DigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
               cer = digitalStorage.getCertificateComplete(_paramsBase.GetParameterValue(STR_SESSION, "id"), _paramsBase.GetParameterValue("certificate", "id"));
               StorageBaseEntities.DocumentCertificate documentCertificate = new StorageBaseEntities.DocumentCertificate(_indexName, new Guid(_paramsBase.GetParameterValue("certificate", "id")), rfcDocument(),cer);
               validateCer = (ValidateCerResponse)documentCertificate.ValidateDocument(_paramsBase.GetParameterValue("certificate", "password"));
            }

            // A failed certificate check stops issuing with code 12001 before the XML is touched.
            if (validateCer.HasError)
            {
               throw new ExceptionDSL(validateCer.GetErrorMessageFromArray(validateCer.ErrorMessage),"12001");
            }

            Dictionary<string, string> sealItems = new Dictionary<string, string>();
            string seviceItem = string.Empty;
            //Para CFDI Se obtiene el número del serial y el certificado
            seviceItem = configManager.GetConfigItemValue("sealitems", "nocertificado");
            if (seviceItem != "")
            {
               // Dictionary.Add throws if both config keys give the same attribute name.
               sealItems.Add(seviceItem, cer.CertificateInf.SerialNumber);
            }
            seviceItem = configManager.GetConfigItemValue("sealitems", "certificado");
            if (seviceItem != "")
            {
               sealItems.Add(seviceItem, cer.LlavePublica);
            }
            XmlDocumentManager xmlManagerActualiza = new XmlDocumentManager(_paramsBase.GetParameterValue("document", "xml"));
            // ReplaceAlways overwrites values already present at sealpath, so the new serial
            // number and certificate take their place.
            _paramsBase.GetParameterItem("document", "xml").Value = xmlManagerActualiza.AddItemsToDocument(sealItems, 
               XmlDocumentManager.ActionIfExists.ReplaceAlways, configManager.GetConfigItemValue("sealitems", "sealpath"));

            // Types whose name contains "cancel" skip this first validation. The validation after
            // sealing still runs for them.
            if (!_paramsBase.GetParameterValue("document", "type").Contains("cancel"))
            {
               validateBody = ValidateDocument();
               if (validateBody.HasError)
               {
                  throw new ExceptionDSL(validateBody.GetErrorMessageFromArray(validateBody.ErrorMessage),"12023");
               }   
            }

            // Computed from the XML that now holds the certificate fields, so the signature covers
            // them.
            string cadenaBase = GetOriginalStringComprobante();   

            byte[] aux;
            string firma = "";
            // The stored private key is base64. Its decoded bytes are written to the temporary
            // file because MakeSignaturePKI reads the key from a path.
            aux = Convert.FromBase64String(cer.LlavePrivada);	  
            MakeCert.WriteCertificate(pathKey, aux);

            //Para CFD
            firma = BLCryptographicService.MakeSignaturePKI(cadenaBase, pathKey, _paramsBase.GetParameterValue("certificate", "password"), digestAlgorithm());

            // Reuses the dictionary so that the second insertion adds only the signature, under
            // the configured "sello" name.
            sealItems.Clear();
            seviceItem = configManager.GetConfigItemValue("sealitems", "sello");
            if (seviceItem != "")
            {
               sealItems.Add(seviceItem, firma);
            }

            // Uses the same XmlDocumentManager built before the certificate fields were added,
            // with the same sealpath.
            _paramsBase.GetParameterItem("document", "xml").Value = xmlManagerActualiza.AddItemsToDocument(sealItems,
               XmlDocumentManager.ActionIfExists.ReplaceAlways, configManager.GetConfigItemValue("sealitems", "sealpath"));

            // This final validation applies to every document type, including cancellations. A
            // failure throws code 12023 and nothing is saved.
            validateBody = ValidateDocument();
            if (validateBody.HasError)
            {
               throw new ExceptionDSL(validateBody.GetErrorMessageFromArray(validateBody.ErrorMessage),"12023");
            }
            //Se guarda el documento en API.Stamping
            _comprobante.SetDocument(_paramsBase.GetParameterItem("document", "xml").Value);
         }
         catch (Exception ex)
         {
            // Logs the message plus the stack trace under "CFDI.Issue" and rethrows the same
            // exception object, so ExceptionDSL codes from the steps above reach the caller
            // unchanged.
            Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, "CFDI.Issue", null));
            throw ex;
         }
         finally
         {
            // File.Delete does not throw when the file is absent, so this also works when the
            // failure came before the key file was written.
            File.Delete(pathKey);
            File.Delete(pathCer);
         }
      }

      /// <summary>
      /// Obtains a fiscal stamp (TFD) and embeds it in the document XML. The stamp comes either
      /// from the PAC service or, in demo mode, from a configured template. Only a SUCCESS response
      /// or demo mode changes the XML. CAPTCHA and FAIL responses record a status and always end in
      /// ExceptionDSL.
      /// </summary>
      public void Stamp()
      {
         //Generar los parámetros que se van a enviar al PAC
         bool souldUpdateMetadata = false;
         string timbre = string.Empty;
         string URLConfirmation = string.Empty;
         // Convert.ToBoolean accepts "true" or "false" in any case and treats null as false. Any
         // other text throws FormatException.
         if (!Convert.ToBoolean(_paramsBase.GetParameterValue("document", "demo")))
         {
            PACParams10 pacParams = new PACParams10();
            pacParams.Version = _paramsBase.Version;

            XmlDocument xmlDocument = new XmlDocument();
            // Strips the same configured nodes as ValidateDocument. The PAC receives the XML
            // without them, while the parameter XML that later gets the TFD keeps them.
            List<string> invalidNodes = new List<string>();
            foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("invalidnodes"))
            {
               invalidNodes.Add(conf.Value);
            }
            XmlDocumentManager xmlManagerActualiza = new XmlDocumentManager(_paramsBase.GetParameterValue("document", "xml"));
            xmlDocument.LoadXml(xmlManagerActualiza.removeInvalidNode(invalidNodes));
            string Version = "1.0";
            string Encoding = "UTF-8";
            // Inserted before the root element, so OuterXml starts with a version 1.0, UTF-8
            // declaration.
            XmlDeclaration xmlDeclaration = xmlDocument.CreateXmlDeclaration(Version, null, null);
            xmlDeclaration.Encoding = Encoding;
				          
            xmlDocument.InsertBefore(xmlDeclaration, xmlDocument.DocumentElement);

            pacParams.Body = new Body();
            pacParams.Body.XmlString = xmlDocument.OuterXml;
            pacParams.Token = _paramsBase.GetParameterValue("licensing", "token");
            pacParams.PACDocumentType = configManager.GetConfigItemValue("pacvalues", "documenttype");

            // Every "AdditionalInformation" parameter is copied as a key/value pair in list order.
            // An empty list sends an empty array.
            List<Parameter> _paramsAdditionals = _paramsBase.GetParameterItems("AdditionalInformation");
            pacParams.AdditionalInformation = new AdditionalInformation[_paramsAdditionals.Count];
            var i = 0;
            foreach (Parameter _param in _paramsAdditionals)
            {
                pacParams.AdditionalInformation[i] = new AdditionalInformation();
                pacParams.AdditionalInformation[i].Key = _param.Key;
                pacParams.AdditionalInformation[i].Value = _param.Value;
                i++;
            }

            PACServicesURIS pacConfiguration = new PACServicesURIS();
            restInterface restClient;

            if ( _proxy != null)
            {
                restClient = new restInterface(pacConfiguration.getURL(_paramsBase.GetParameterValue("document", "type")), _proxy);
            }
            else
            {
                restClient = new restInterface(pacConfiguration.getURL(_paramsBase.GetParameterValue("document", "type")));
            }
            // HTTP method, timeout and content type all come from the serviceconfiguration
            // section. The timeout value must parse as an Int32.
            restClient.request.Method = configManager.GetConfigItemValue("serviceconfiguration", "method");
            restClient.request.Timeout = Convert.ToInt32(configManager.GetConfigItemValue("serviceconfiguration", "timeout"));
            restClient.request.ContentType = configManager.GetConfigItemValue("serviceconfiguration", "contenttype");

            // Read once before the call and used by every response branch below.
            string actualStorage = StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false);

            try
            {
               restClient.ConsumeServiceJson(pacParams);

               PACResponce10 PACResponse =
                  restClient.DeserializeJson<PACResponce10>();

                string _resultTimbrado = string.Empty;
                string iErrorsTimbrado = string.Empty;
                string licenseInformation = string.Empty;
                // ResultType decides the outcome. SUCCESS stores the stamp and continues. CAPTCHA
                // and FAIL always throw after recording status. Any other value leaves
                // souldUpdateMetadata false, so the method returns without changing the XML.
                switch (PACResponse.ResultType)
                {
                    case "SUCCESS":
                        
                        // Takes the first response entry of type TFD_1_1 or TFD_1_0. If there is
                        // none, Find returns null, the property access throws, and the catch below
                        // reports it as code 1100.
                        timbre = PACResponse.ResponseList.Find
                            (delegate (ResponseList res) { return (res.ResponseType == "TFD_1_1" || res.ResponseType == "TFD_1_0"); }).ResponseValue;
                        souldUpdateMetadata = true;
                        // License info does not fail a successful stamp. Example:
                        // InformacionAdicional "A" and InformacionSaldo "S" give "A▓S", then the
                        // licencia separator is prefixed to make "▄A▓S". That text is logged and
                        // saved as a status error message. With only Saldo "S" the result is
                        // "▄▓S".
                        if (!(PACResponse.LicenseInfo is null))
                        {
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionAdicional) ? PACResponse.LicenseInfo.InformacionAdicional : "");
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionSaldo) ? separadorInterValues + PACResponse.LicenseInfo.InformacionSaldo : "");
                            licenseInformation = (!String.IsNullOrWhiteSpace(licenseInformation) ? separadorLicencia + licenseInformation : String.Empty);
                            if (!string.IsNullOrEmpty(licenseInformation))
                            {
                                Logger.Write(new LogEntry(licenseInformation, "ExceptionHandling", 1, 1, TraceEventType.Warning, "Stamp", null));
                                if (actualStorage.Equals("Lucene"))
                                {
                                    new DocumentStatusDS(new Guid(_paramsBase.GetParameterValue("document", "id")), _paramsBase.GetParameterValue(STR_SESSION, "indexname")).SaveUpdateDocumentStatusError(new ExceptionDSL(licenseInformation, ""));
                                }
                                else //ALTPAC
                                {
                                    DigitalStorage.DigitalStorage DS = new DigitalStorage.DigitalStorage();
                                    DS.SaveUpdateDocumentStatusError(new ExceptionDSL(licenseInformation, ""), _paramsBase.GetParameterValue(STR_SESSION, "indexname"),
                                                                                _paramsBase.GetParameterValue("document", "id"), DSLCommon.Add.Type.getSQLDoctoType(_paramsBase.GetParameterValue("document", "type")));
                                }
                            }
                        }
                        break;
                    case "CAPTCHA":
                        if (_paramsBase.Version == "1.0")
                        {
                            URLConfirmation = PACResponse.ResponseList.Find
                                (delegate (ResponseList res) { return res.ResponseType == "IMAGEN_CONFIRMACION"; }).ResponseValue;
                            if (!Directory.Exists(Path.Combine(Environment.CurrentDirectory, "StrTmp")))
                            {
                                Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "StrTmp"));
                            }
                            // Genera un archivo temporal en donde se almacena Json que deserializado es la imagen
                            // en Base64
                            string _nombreArchivo = _paramsBase.GetParameterValue("document", "id") + ".cph";
                            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "StrTmp", _nombreArchivo), URLConfirmation);
                            // The 1.0 message is "CAPTCHA:⌂" followed by message⌂detail for each
                            // error. There is no separator between errors and no trimming, while
                            // the code list keeps a trailing ⌂.
                            _resultTimbrado = "CAPTCHA:" + separador;
                            iErrorsTimbrado = string.Empty;
                            foreach (ErrorMessage _error in PACResponse.ErrorMessages)
                            {
                                _resultTimbrado += _error.Message + separador + _error.Detail;
                                iErrorsTimbrado += _error.Code + separador;
                            }
                        }
                        else
                        {
                            URLConfirmation = PACResponse.ResponseList.Find
                                (delegate (ResponseList res) { return res.ResponseType == "URL_CONFIRMACION"; }).ResponseValue;
                            
                            // Example: URL "u" with errors (m1, d1, c1) and (m2, blank, c2) gives
                            // "u⌂m1▓d1⌂m2⌂" and "c1⌂c2⌂". The Substring calls then drop the last
                            // character, leaving "u⌂m1▓d1⌂m2" and "c1⌂c2".
                            _resultTimbrado = URLConfirmation + separador;
                            foreach (ErrorMessage _error in PACResponse.ErrorMessages)
                            {
                                _resultTimbrado += _error.Message + (!string.IsNullOrWhiteSpace(_error.Detail) ? separadorInterValues + _error.Detail : "") + separador;
                                iErrorsTimbrado += _error.Code + separador;
                            }
                            _resultTimbrado = !String.IsNullOrWhiteSpace(_resultTimbrado) ? _resultTimbrado.Substring(0, _resultTimbrado.Length - 1) : _resultTimbrado;
                            iErrorsTimbrado = !String.IsNullOrWhiteSpace(iErrorsTimbrado) ? iErrorsTimbrado.Substring(0, iErrorsTimbrado.Length - 1) : iErrorsTimbrado;
                        }
                        // Here the licencia separator is added twice: "A" and "S" give "▄▄A▓S". A
                        // blank Saldo still adds "▓", so the text is never blank and is always
                        // logged when LicenseInfo exists. It is not added to the message.
                        if (!(PACResponse.LicenseInfo is null))
                        {
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionAdicional) ? separadorLicencia + PACResponse.LicenseInfo.InformacionAdicional : "");
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionSaldo) ? separadorInterValues + PACResponse.LicenseInfo.InformacionSaldo : separadorInterValues);
                            if (!String.IsNullOrWhiteSpace(licenseInformation))
                            {
                                licenseInformation = separadorLicencia + licenseInformation;
                                Logger.Write(new LogEntry(licenseInformation, "ExceptionHandling", 1, 1, TraceEventType.Warning, "Stamp", null));
                            }
                        }
                        // The pending-captcha status is set on the entity and in the backend.
                        // Lucene storage uses DocumentStatusDS; other storage uses SetMetadataApp.
                        _comprobante.SetMetadata(DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha);
                        if (actualStorage.Equals("Lucene"))
                        {
                            new DocumentStatusDS(new Guid(_paramsBase.GetParameterValue("document", "id")), _paramsBase.GetParameterValue(STR_SESSION, "indexname"))
                                           .SaveUpdateDocumentStatus(DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha);
                        }
                        else
                        {
                            DigitalStorage.DigitalStorage DS = new DigitalStorage.DigitalStorage();
                            DS.SetMetadataApp(_paramsBase.GetParameterValue(STR_SESSION, "id"), _paramsBase.GetParameterValue("document", "id"), 
                                              MetadataAppType.Status, DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha.ToString());
                        }

                        // Appended after the status writes above but before the SQL row is built.
                        // The SQL error message and the thrown message therefore both end with the
                        // captcha identifier.
                        _resultTimbrado += captchaIdentifier; //ALT - Se añade identificador de Captcha
                        // Only "SQL" storage also stores the message and error codes in a
                        // DocumentStatus row.
                        if (actualStorage.Equals("SQL"))
                        {
                            DigitalStorage.DigitalStorage DS = new DigitalStorage.DigitalStorage();
                            DocumentStatus docStatus = new DocumentStatus();
                            docStatus.DocumentGuid = new Guid(_paramsBase.GetParameterValue("document", "id"));
                            docStatus.Status =(Int32)DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha;
                            docStatus.iError = iErrorsTimbrado;
                            docStatus.ErrorMessage = _resultTimbrado;
                            DS.SaveUpdateDocumentStatus(_indexName, docStatus, DSLCommon.Add.Type.getSQLDoctoType(_paramsBase.GetParameterValue("document", "type")));
                        }
                        // Always thrown. The catch below rethrows it unchanged because it is
                        // already an ExceptionDSL.
                        throw new ExceptionDSL(_resultTimbrado, iErrorsTimbrado);
                       
                    case "FAIL":
                        //ALT72 - INI
                        string PACMessageFail = "El código de confirmación no corresponde con el XML";
                        // Errors with these codes, or whose detail contains PACMessageFail, mark
                        // the document pending captcha instead of failed. The flag makes that
                        // update happen once even when several errors match.
                        var arrFail = new List<string>() { "CFDI33127", "CFDI33128" };

                        bool UpdateDocumentMetadata = false;
                        // The prefix ends in a space, so the trim below always removes one
                        // character. With no errors it removes that space; otherwise it removes
                        // the trailing ⌂.
                        _resultTimbrado = "PAC_MESSAGE ";
                        iErrorsTimbrado = string.Empty;
                        foreach (ErrorMessage _error in PACResponse.ErrorMessages)
                        {
                            _resultTimbrado += _error.Message + (!string.IsNullOrWhiteSpace(_error.Detail) ? separadorInterValues + _error.Detail : "") + separador;
                            iErrorsTimbrado += _error.Code + separador;

                            string strErrorDetail = _error.Detail ?? "";
                            if (arrFail.Any(x => x == _error.Code) || strErrorDetail.Contains(PACMessageFail))
                            {
                                if (!UpdateDocumentMetadata)
                                {
                                    _comprobante.SetMetadata(DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha);
                                    if (actualStorage.Equals("Lucene"))
                                    {
                                        new DocumentStatusDS(new Guid(_paramsBase.GetParameterValue("document", "id")), _paramsBase.GetParameterValue(STR_SESSION, "indexname"))
                                                       .SaveUpdateDocumentStatus(DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha);
                                    }
                                    else
                                    {
                                        DigitalStorage.DigitalStorage DS = new DigitalStorage.DigitalStorage();
                                        DS.SetMetadataApp(_paramsBase.GetParameterValue(STR_SESSION, "id"), _paramsBase.GetParameterValue("document", "id"),
                                                          MetadataAppType.Status, DSLCommon.MetadataEstatus.TimbradoPendienteCaptcha.ToString());
                                    }
                                    UpdateDocumentMetadata = true;
                                }
                            }
                        }

                        if (!String.IsNullOrWhiteSpace(_resultTimbrado))
                        {
                            _resultTimbrado = _resultTimbrado.Substring(0, _resultTimbrado.Length - 1);
                        }
                        if (!String.IsNullOrWhiteSpace(iErrorsTimbrado))
                        {
                            iErrorsTimbrado = iErrorsTimbrado.Substring(0, iErrorsTimbrado.Length - 1);
                        }

                        // Example: "A" and "S" append "▄A▓S" to the message. With both blank,
                        // licenseInformation is "▓", so "▄▓" is appended. Without LicenseInfo
                        // nothing is appended.
                        if (!(PACResponse.LicenseInfo is null))
                        {
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionAdicional) ? PACResponse.LicenseInfo.InformacionAdicional : "");
                            licenseInformation += (!String.IsNullOrWhiteSpace(PACResponse.LicenseInfo.InformacionSaldo) ? separadorInterValues + PACResponse.LicenseInfo.InformacionSaldo : separadorInterValues);
                            _resultTimbrado += (!String.IsNullOrWhiteSpace(licenseInformation) ? separadorLicencia + licenseInformation : licenseInformation ?? "");
                        }

                        if (actualStorage.Equals("SQL"))
                        {
                            DigitalStorage.DigitalStorage DS = new DigitalStorage.DigitalStorage();
                            DocumentStatus docStatus = new DocumentStatus();
                            docStatus.DocumentGuid = new Guid(_paramsBase.GetParameterValue("document", "id"));
                            // The SQL status is pending captcha when any error matched above;
                            // otherwise it is failed.
                            docStatus.Status = UpdateDocumentMetadata == true ? (Int32)MetadataEstatus.TimbradoPendienteCaptcha : (Int32)MetadataEstatus.TimbradoFallido; //ALT72
                            docStatus.iError = iErrorsTimbrado;
                            docStatus.ErrorMessage = _resultTimbrado;
                            DS.SaveUpdateDocumentStatus(_indexName, docStatus, DSLCommon.Add.Type.getSQLDoctoType(_paramsBase.GetParameterValue("document", "type")));
                        }
                        throw new ExceptionDSL(_resultTimbrado, iErrorsTimbrado);
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // ExceptionDSL from the branches above keeps its message and codes. Any other
                // exception, from the service call, deserialization or a missing response entry,
                // is wrapped with code 1100.
                if (ex is ExceptionDSL)
                {
                    throw ex;
                }
                else
                {
                    throw new ExceptionDSL(ex.Message, "1100", ex);
                }
            }
         }
         else
         {
            string guidTFD = Guid.NewGuid().ToString();
            // A GUID string is 36 characters. Everything from index 8 on, starting at the first
            // hyphen, is kept and eight zeros are put in front, so "1a2b3c4d-…" becomes
            // "00000000-…".
            guidTFD = "00000000" + guidTFD.Substring(8, guidTFD.Length - 8);
            timbre = configManager.GetConfigItemValue("document", "tfddemo");
            // Each occurrence of that literal GUID text in the configured demo TFD is replaced
            // with the generated value.
            timbre = timbre.Replace("00000000-0000-0000-0000-000000000000", guidTFD);
            souldUpdateMetadata = true;
         }
         // Reached with a stamp only after SUCCESS or in demo mode. The TFD goes into the full
         // parameter XML, not the stripped copy sent to the PAC, together with the configured
         // schemaLocation attribute name and value.
         if (souldUpdateMetadata)
         {
            //Obtiene el documento para agregar el timbre a la estructura del CFDI
            XmlDocumentManager xmlDocManagerTFD = new XmlDocumentManager(_paramsBase.GetParameterItem("document", "xml").Value);
            // Agrega el nodo del TFD a la estructura en base al xpath configurado
            // La estructura únicamente se actualia en memoria no se guarda
            string[] schemaLocation = new string[2];
            schemaLocation[0] = configManager.GetConfigItemValue("tfdschemaLocation", "attributename");
            schemaLocation[1] = configManager.GetConfigItemValue("tfdschemaLocation", "attributevalue");
            _paramsBase.GetParameterItem("document", "xml").Value = xmlDocManagerTFD.AddElementToDocument(timbre, 
               configManager.GetConfigItemValue("document", "tfdpath"), schemaLocation);
            //Se guarda el documento en API.Stamping
            _comprobante.SetDocument(_paramsBase.GetParameterItem("document", "xml").Value);
         }
      }
      public void SetMetadata(DSLCommon.MetadataEstatus status,bool setStatusFromDb = true)
      {
         // The entity's document body is set before its metadata is written; setStatusFromDb is
         // passed through unchanged.
         _comprobante.SetDocumentBody();
         _comprobante.SetMetadata(status, setStatusFromDb);
      }
      public string GetOriginalStringTimbreFiscal()
      {
          XmlDocumentManager xmlManager = new XmlDocumentManager(_paramsBase.GetParameterValue("document", "xml"));

          string versionTFD = string.Empty;
          // The TFD version chooses the XSLT, and the document version chooses which node to
          // transform. Both lookups take the first non-empty match.
          foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("versiontfdpath"))
          {
              versionTFD = xmlManager.getAttribute(conf.Value);
              if (!string.IsNullOrEmpty(versionTFD)) break;
          }

          string versionOS = string.Empty;
          foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("versionpath"))
          {
              versionOS = xmlManager.getAttribute(conf.Value);
              if (!string.IsNullOrEmpty(versionOS)) break;
          }

          // The node XPath key is suffixed with the document version: versionOS "3.3" reads the
          // value under "nodetimbre3.3". Only that node, not the whole document, goes through the
          // TFD XSLT.
          return ComprobanteXML.generaCadenaOriginal(getXSLTTimbre(versionTFD), xmlManager.getNodeDocument(configManager.GetConfigItemValue("path", "nodetimbre" + versionOS)));
      }

      public string GetSello()
      {
          XmlDocumentManager xmlManager = new XmlDocumentManager(_paramsBase.GetParameterValue("document","xml"));

          //ALT - INICIO
          string version = string.Empty;
          foreach (DocumentConfigItem conf in this.configManager.GetConfigItems("versionpath"))
          {
              version = xmlManager.getAttribute(conf.Value);
              if (!string.IsNullOrEmpty(version)) break;
          }
          //ALT - FIN

          string sello = xmlManager.getAttribute(configManager.GetConfigItemValue("path", "nodesello" + version));
          return sello;
      }
   }
}
