/*
 * Validates a base64-encoded fiscal XML document for reception and returns a ValidationResult with
 * header fields and a list of coded check results. Validate decodes the bytes and checks the UTF-8
 * encoding. ReconocerComprobante then uses FillXMLNodeInformation to find a Comprobante or
 * Retenciones root and reads version, certificate, seal, date and RFCs through
 * tryGetStrValueDictionary into a ComprobanteBasicInfo. With that info, Validate runs the
 * structure, certificate/seal and stamp validators in that order, compares an optional RFC with
 * the receiver or issuer, sorts all results by numeric code and derives IsValid. Validate catches
 * no exceptions; only ReconocerComprobante turns its own failures into a result.
 */
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Entry point for reception validation. It also exposes SAT_RFC, which
    /// ValidSignetAndCertificate uses as the RFC to compare when a document carries the registro
    /// fiscal complement.
    /// </summary>
    public class ValidateReception
    {
        /// <summary>
        /// variable que indica el SAT_RFC.
        /// </summary>
        public static string SAT_RFC = "SAT970701NN3";

        /// <summary>
        /// Metodo que realiza la validación del Comprobante Fiscal Digital para el módulo de recepción.
        /// </summary>
        /// <param name="XmlComprobanteBase64"></param>
        /// <param name="notValidate"></param>
        /// <param name="RFC"></param>
        /// <param name="isIssued"></param>
        /// <returns></returns>
        public static ValidationResult Validate(string XmlComprobanteBase64, string RFC, bool notValidate = false, int isIssued = 0)
        {
            // Every validator appends to this list in call order; ordering is fixed only by the
            // sort at the end.
            List<ValidationItemResult> resultadoTemp = new List<ValidationItemResult>();
            ValidationResult resultado = new ValidationResult();

            // obtener bytes del comprobante.
            byte[] bytesCFDIComprobante = Convert.FromBase64String(XmlComprobanteBase64);

            // obtener string xml del comprobante.
            string xmlStringCFDI = ValidationShema.getXMLStringByBytes(bytesCFDIComprobante);

            // variabla de información del CFDI.
            IDocumentBase documentoX = null;

            // guardar el resultado de la validación UTF8.
            ValidFormatAndStructure.ValidateUTF8Encode(resultadoTemp, bytesCFDIComprobante);

            // guardar la información del comprobante.
            ComprobanteBasicInfo comprobanteInfo = ReconocerComprobante(resultadoTemp, ref xmlStringCFDI, ref documentoX);

            // A null info means the XML could not be loaded or recognized. A 1.2 Error is then
            // already in the list, all later checks are skipped and IsValid ends up false.
            if (null != comprobanteInfo)
            {
                resultado.documentType = comprobanteInfo.documentType;
                resultado.RFCIssuer = comprobanteInfo.RFCEmisor;
                // ToShortDateString uses the current culture, so the text of DateIssue depends on
                // the server's culture settings.
                resultado.DateIssue = (comprobanteInfo.FechaComprobante).ToShortDateString();
                resultado.Serial = comprobanteInfo.Serie;
                resultado.Number = comprobanteInfo.Folio;

                // notValidate returns only the header fields with an empty result list, discarding
                // the UTF-8 and 1.2 entries already collected; IsValid is not set on this path.
                if (notValidate)
                {
                    resultadoTemp = new List<ValidationItemResult>();
                    resultado.ValidationItemResult = resultadoTemp.ToArray();
                    return resultado;
                }

                // [-1.0]validar el formato y la estructura del comprobante.
                ValidationShema validacionShema = ValidFormatAndStructure.ValidateFormatAndStructure(resultadoTemp, bytesCFDIComprobante, comprobanteInfo);

                // [-1.1]Validar la sintaxis del certificado, digestvalue y sello del comprobante.
                ValidSignetAndCertificate.ValidateSignetAndCertificate(resultadoTemp, xmlStringCFDI, comprobanteInfo);

                // [-1.2]Validar el timbre fiscal digital del comprobante.
                switch (comprobanteInfo.documentType)
                {
                    // Versions starting with "3" map to V_2_0. Version 3.3 is checked by
                    // validateDocumentTFD on the raw XML string, while other 3.x documents are
                    // deserialized from the schema validator's corrected XML into a Comprobante
                    // for validateTFD. CFD documents (version 2) match no case and get no stamp
                    // check.
                    case MetadataType.V_2_0:
                        if (comprobanteInfo.Version != "3.3")
                        {
                            // documentoX is overwritten here with the deserialized object; its
                            // earlier value from ReconocerComprobante plays no part.
                            documentoX = Serializer.DeserializeObject<Comprobante>(validacionShema.getXMLFixed());
                            ValidateTFD.validateTFD(resultadoTemp, (Comprobante)documentoX);
                        }
                        else
                            ValidateTFD.validateDocumentTFD(resultadoTemp, xmlStringCFDI, comprobanteInfo.documentType);
                        break;
                    case MetadataType.RetencionesPagos_1_0:
                        // Retention documents always use the string-based stamp check.
                        ValidateTFD.validateDocumentTFD(resultadoTemp, xmlStringCFDI, comprobanteInfo.documentType);
                        break;
                }

                #region[6.0 Recepcion] validación del RFC del receptor.
                // isIssued 1 compares the supplied RFC with the issuer (code 6.1); any other value
                // compares it with the receiver (code 5.1). A null or empty RFC skips both
                // comparisons.
                if (1 == isIssued)
                {
                    // el cliente me envio un rfc receptor y debe coincidir con el rfc que tiene el xml, caso contrario enviar un warning
                    if (!String.IsNullOrEmpty(RFC))
                    {
                        if (!isValidRFCReceptor(comprobanteInfo.RFCEmisor, RFC.Trim()))
                        {
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "6.1",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("6.1")),
                                validationResult = TypeValidationResult.Error
                            });
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "6.1",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("6.1")),
                                validationResult = TypeValidationResult.OK
                            });
                        }
                    }
                }
                else
                {
                    // el cliente me envio un rfc receptor y debe coincidir con el rfc que tiene el xml, caso contrario enviar un warning
                    if (!String.IsNullOrEmpty(RFC))
                    {
                        // isValidRFCReceptor trims both arguments, so RFCReceptor must be non-null
                        // here; for retention documents it is filled only from a Nacional element.
                        if (!isValidRFCReceptor(comprobanteInfo.RFCReceptor, RFC.Trim()))
                        {
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "5.1",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("5.1")),
                                validationResult = TypeValidationResult.Error
                            });
                            // When the RFC matches the issuer instead, 5.2 adds a pointer to the
                            // issued-documents upload on top of the 5.1 Error.
                            if (isValidRFCReceptor(comprobanteInfo.RFCEmisor, RFC.Trim()))
                            {
                                resultadoTemp.Add(new ValidationItemResult()
                                {
                                    codeValidation = "5.2",
                                    descriptionValidation = "El documento que se desea cargar es un documento emitido, Utilice: 'Cargar docs. emitidos' para esta operación.",
                                    validationResult = TypeValidationResult.Error
                                });

                            }
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "5.1",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("5.1")),
                                validationResult = TypeValidationResult.OK
                            });
                        }
                    }
                }
                #endregion  

            }

            // ordenar los resultados.
            resultadoTemp.Sort(delegate(ValidationItemResult x, ValidationItemResult y)
            {
                // Codes are compared as System.Version, so "2.10" sorts after "2.9", which plain
                // string ordering would not do. Every code needs at least a major and a minor
                // part, or the constructor throws. List.Sort is not stable, so entries sharing a
                // code can come out in any order.
                return new System.Version(x.codeValidation).CompareTo(new System.Version(y.codeValidation));
            });

            resultado.ValidationItemResult = resultadoTemp.ToArray();

            /// Se añadio el tipo Warning para que invalide la extracción de datos.
            if (0 < (from p in resultadoTemp where p.validationResult == TypeValidationResult.Error || p.validationResult == TypeValidationResult.Warning select p).Count())
            {
                // A single Error or Warning anywhere in the list is enough to mark the document
                // invalid.
                resultado.IsValid = false;
            }
            else
            {
                resultado.IsValid = true;
            }

            return resultado;
        }

        static bool isValidRFCReceptor(string rfc1, string rfc2)
        {
            // Case-insensitive match after trimming both sides, so " abc010101xy1 " equals
            // "ABC010101XY1". ToLower follows the current culture.
            return (rfc1.Trim().ToLower().CompareTo(rfc2.Trim().ToLower()) == 0);
        }
        /// <summary>
        /// Metodo que obtiene los valores del diccionario de atributos.
        /// </summary>
        /// <param name="Dictionary"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        static String tryGetStrValueDictionary(XmlAttributeCollection Dictionary, string Key)
        {
            try
            {
                // Attribute names match case-insensitively, so "version" also finds an attribute
                // written "Version". A missing attribute makes SingleOrDefault return null and
                // .Value throw, and two attributes differing only in case make SingleOrDefault
                // throw; both are caught and give null.
                return Dictionary.Cast<XmlAttribute>().Where(a => String.Compare(a.Name, Key, true) == 0).SingleOrDefault().Value;
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Metodo que obtiene botiene la información del comprobante.
        /// </summary>
        /// <param name="resultadoTemp"></param>
        /// <param name="xmlStringCFDI"></param>
        /// <param name="comprobanteX"></param>
        /// <returns></returns>
        static ComprobanteBasicInfo ReconocerComprobante(List<ValidationItemResult> resultadoTemp, ref string xmlStringCFDI, ref IDocumentBase comprobanteX)
        {
            ComprobanteBasicInfo comprobanteInfo = null;
            XMLNodesInformation XmlNodesInformation = null;
            XmlDocument XmlDocumentReload = new XmlDocument();
            try
            {
                // LoadXml throws on malformed XML. That, and any failure below (a null version, a
                // missing or unparseable date, a missing Emisor or Receptor element), lands in the
                // catch, which records a 1.2 Error with the exception message and returns null.
                XmlDocumentReload.LoadXml(xmlStringCFDI);
                /// Aquí obtengo los nodes que hay.
                XmlNodesInformation = FillXMLNodeInformation(XmlDocumentReload);
                //Obtengo el tag para saber si es retenciones o comprobante
                //y conforme a esto tomo que funcion debo ejecutar.
                if (XmlNodesInformation.elemList != null && XmlNodesInformation.elemList.Count > 0)
                {
                    comprobanteInfo = new ComprobanteBasicInfo();
                    switch (XmlNodesInformation.lRootTagName)
                    {
                        case "Comprobante":
                            // elemList[0] is the first element in document order with that local
                            // name, which is the root itself when the root is Comprobante.
                            comprobanteInfo.Version = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "version");
                            // For example, "3.2" or "3.3" becomes V_2_0 and "2.0" or "2.2" becomes
                            // CFD; any other version leaves documentType at its default.
                            if (comprobanteInfo.Version.StartsWith("3"))
                            {
                                comprobanteInfo.documentType = MetadataType.V_2_0;
                            }
                            else if (comprobanteInfo.Version.StartsWith("2"))
                            {
                                comprobanteInfo.documentType = MetadataType.CFD;
                            }

                            comprobanteInfo.Certificado = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "certificado");
                            comprobanteInfo.NoCertificado = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "noCertificado");
                            comprobanteInfo.Sello = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "sello");
                            comprobanteInfo.FechaComprobante = DateTime.Parse(tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "fecha"));
                            comprobanteInfo.Serie = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "serie");
                            comprobanteInfo.Folio = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "folio");
                            if (comprobanteInfo.documentType == MetadataType.CFD)
                            {
                                comprobanteInfo.NoAprobacion = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "noAprobacion");
                                comprobanteInfo.AnoAprobacion = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "anoAprobacion");
                            }

                            // Buscar emisor.
                            XmlNodesInformation.elemList = XmlDocumentReload.GetElementsByTagName("Emisor", "*");
                            // Emisor and Receptor are searched across the whole document in any
                            // namespace, and only the first match is read; elemList is reused for
                            // each search.
                            comprobanteInfo.RFCEmisor = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "rfc");
                            if (comprobanteInfo.RFCEmisor != null) { comprobanteInfo.RFCEmisor = comprobanteInfo.RFCEmisor.Trim(); }

                            // Buscar receptor.
                            XmlNodesInformation.elemList = XmlDocumentReload.GetElementsByTagName("Receptor", "*");
                            comprobanteInfo.RFCReceptor = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "rfc");
                            if (comprobanteInfo.RFCReceptor != null) { comprobanteInfo.RFCReceptor = comprobanteInfo.RFCReceptor.Trim(); }

                            // Buscar el namespace del registro fiscal.
                            XmlNodesInformation.elemList = XmlDocumentReload.GetElementsByTagName("CFDIRegistroFiscal", "*");
                            // A CFDIRegistroFiscal element anywhere in the document sets the flag
                            // that makes the issuer RFC check use SAT_RFC.
                            if (XmlNodesInformation.elemList.Count >= 1)
                            {
                                comprobanteInfo.ComplementoRegistroFiscal = true;
                            }

                            // 1.2 OK only means the header was read; schema validity is checked
                            // later by ValidateFormatAndStructure.
                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "1.2",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("1.2")),
                                validationResult = TypeValidationResult.OK
                            });

                            break;
                        case "Retenciones":
                            // A fresh object replaces the one created above. Retention attributes
                            // are read under their own capitalized names, and no Serie is read.
                            comprobanteInfo = new ComprobanteBasicInfo();
                            comprobanteInfo.documentType = MetadataType.RetencionesPagos_1_0;
                            comprobanteInfo.Version = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "Version");
                            comprobanteInfo.Certificado = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "Cert");
                            comprobanteInfo.NoCertificado = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "NumCert");
                            comprobanteInfo.Sello = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "Sello");
                            comprobanteInfo.FechaComprobante = DateTime.Parse(tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "FechaExp"));
                            comprobanteInfo.Folio = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "FolioInt");

                            // Buscar emisor.
                            XmlNodesInformation.elemList = XmlDocumentReload.GetElementsByTagName("Emisor", "*");
                            comprobanteInfo.RFCEmisor = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "RFCEmisor");
                            if (comprobanteInfo.RFCEmisor != null) { comprobanteInfo.RFCEmisor = comprobanteInfo.RFCEmisor.Trim(); }

                            // Buscar receptor nacional.
                            XmlNodesInformation.elemList = XmlDocumentReload.GetElementsByTagName("Nacional", "*");
                            // Without a Nacional element, RFCReceptor stays null.
                            if (XmlNodesInformation.elemList.Count > 0)
                            {
                                comprobanteInfo.RFCReceptor = tryGetStrValueDictionary(XmlNodesInformation.elemList[0].Attributes, "RFCRecep");
                                if (comprobanteInfo.RFCReceptor != null) { comprobanteInfo.RFCReceptor = comprobanteInfo.RFCReceptor.Trim(); }
                            }

                            resultadoTemp.Add(new ValidationItemResult()
                            {
                                codeValidation = "1.2",
                                descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("1.2")),
                                validationResult = TypeValidationResult.OK
                            });

                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // No es ningun comprobante reconocido o la estructura es incorrecta --> Invalido
                    resultadoTemp.Add(new ValidationItemResult()
                    {
                        codeValidation = "1.2",
                        descriptionValidation = String.Format(ValidationRecepConfig.getDescriptionKey("1.2")),
                        validationResult = TypeValidationResult.Error
                    });
                }
            }
            catch (Exception e)
            {
                // Any partly filled info is discarded so that Validate skips every later check.
                comprobanteInfo = null;
                resultadoTemp.Add(new ValidationItemResult()
                {
                    codeValidation = "1.2",
                    descriptionValidation = String.Format("{0} Excepción ({1})", ValidationRecepConfig.getDescriptionKey("1.2"), e.Message),
                    validationResult = TypeValidationResult.Error
                });
            }

            return comprobanteInfo;
        }
        /// <summary>
        /// Metodo que obtine la información de los nodos en el comprobante.
        /// </summary>
        /// <param name="aXmlDocument"></param>
        /// <returns></returns>
        private static XMLNodesInformation FillXMLNodeInformation(XmlDocument aXmlDocument)
        {
            // Only the root's qualified name is tested with Contains, so a prefixed root such as
            // "cfdi:Comprobante" matches; Comprobante is tried before Retenciones.
            // GetElementsByTagName with "*" matches the local name in any namespace.
            XMLNodesInformation XmlNodesInformation = new XMLNodesInformation();
            List<string> nodes = new List<string>();
            nodes.Add("Comprobante");
            nodes.Add("Retenciones");
            foreach (var node in nodes)
            {
                if (aXmlDocument.DocumentElement.Name.Contains(node))
                {
                    XmlNodesInformation.elemList = aXmlDocument.GetElementsByTagName(node, "*");
                    if (XmlNodesInformation.elemList.Count > 0)
                    {
                        XmlNodesInformation.lRootTagName = node;
                        return XmlNodesInformation;
                    }
                }
            }
            // Reached when neither name matches (elemList stays null) or a matching name yields no
            // elements (elemList is empty and lRootTagName is unset); ReconocerComprobante treats
            // both as unrecognized.
            return XmlNodesInformation;
        }

    }
}
