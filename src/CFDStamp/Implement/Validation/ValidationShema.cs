/*
 * Checks a comprobante's XML against XSD schemas and collects the problems found. The constructor
 * decodes the bytes as UTF-8 into docFixed and adds a namespace to the root Comprobante element
 * when it has none. It then picks schema files from schemaLocation attributes or from the version,
 * and reads a cleaned copy through a validating XmlReader. Schema selection and the cleaned copy
 * both read docFixed, so it must already hold the repaired document. Callers read isErrorWarning
 * and messageResult after construction.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement.Validation
{
    public class ValidationShema
    {
        private MemoryStream stream;
        private string version;
        public List<ValidationMessageResult> messageResult;
        public bool isErrorWarning;
        /// <summary>
        /// Working copy that is repaired and cleaned; nothing writes back to stream.
        /// </summary>
        private XmlDocument docFixed = new XmlDocument();

        public ValidationShema(byte[] byteComprobant, string versionComprobante)
        {
            this.stream = new MemoryStream(byteComprobant);
            this.version = versionComprobante;

            // A null resolver keeps LoadXml from fetching external DTDs or entities.
            docFixed.XmlResolver = null;
            docFixed.LoadXml(this.getXMLstring());
            this.validateNamespacesAndFix();

            ValidateSchemaXSD();
        }

        private void ValidateSchemaXSD()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // Inline schemas are honoured and warnings are reported, so both reach
            // ValidationCallBack.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);

            this.stream.Seek(0, SeekOrigin.Begin);
            StreamReader reader = new StreamReader(this.stream, Encoding.UTF8);

            this.setXSDValidation(settings);
            // Validation runs on getXMLFixed's output, not the raw bytes; reading to the end is
            // what raises the validation events.
            XmlReader xReader = XmlReader.Create(new StringReader(this.getXMLFixed()), settings);
            while (xReader.Read()) ;
        }


        private void setXSDValidation(XmlReaderSettings settings)
        {
            ConfigurationClient mySaciCnfgClient = new ConfigurationClient();

            string xsdpath = (string)mySaciCnfgClient.GetValue("DigitalStorage", "AppSettings", "PathXSD");
            XmlNodeList packs = this.docFixed.GetElementsByTagName(ValidRootTagNames.kComprobante, "*");
            bool hasLocationXSD = false;
            XmlNodeList atributos = null;

            // Matches schemaLocation attributes anywhere in the document, whatever their prefix.
            atributos = this.docFixed.SelectNodes("//@*[local-name()='schemaLocation']");
            if (atributos != null && atributos.Count > 0)
            {
                foreach (XmlNode node in atributos)
                {
                    if (node != null)
                    {
                        // Line breaks and tabs become spaces before splitting, so multi-line
                        // namespace/location pairs still split into tokens; only tokens ending in
                        // .xsd are used.
                        foreach (string str in node.Value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Split(' '))
                        {
                            if (str.EndsWith(".xsd"))
                            {
                                hasLocationXSD = true;
                                // The greedy pattern strips everything up to the last slash, so
                                // "a/b/cfdv33.xsd" becomes "cfdv33.xsd", looked up in the PathXSD
                                // folder.
                                string xsdfile = xsdpath + Regex.Replace(str, @"(.*/)", "");
                                if (File.Exists(xsdfile))
                                {
                                    XmlDocument docXSD = new XmlDocument();
                                    docXSD.Load(xsdfile);
                                    // targetNamespace comes from the first element literally named
                                    // xs:schema, so the XSD must use that prefix; a namespace
                                    // already added keeps its first file.
                                    string targetNamespace = docXSD.GetElementsByTagName("xs:schema")[0].Attributes["targetNamespace"].Value;
                                    if (!settings.Schemas.Contains(targetNamespace))
                                    {
                                        settings.Schemas.Add(targetNamespace, xsdfile);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // En caso de que no se haya especificado un esquema, usar xsd propios en base a la version.
            if (!hasLocationXSD)
            {
                // hasLocationXSD is set by any .xsd token even if the file was missing, so this
                // fallback runs only when the document names no XSD; an unlisted version adds no
                // schema.
                switch (version)
                {
                    case "3.3":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", xsdpath + "cfdv33.xsd");
                        break;
                    case "3.0":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", xsdpath + "cfdv3.xsd");
                        break;
                    case "3.2":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", xsdpath + "cfdv32.xsd");
                        break;
                    case "2.0":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/2", xsdpath + "cfdv2.xsd");
                        break;
                    case "2.2":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/2", xsdpath + "cfdv22.xsd");
                        break;
                }

            }
        }

        /// <summary>
        /// Rewinds the stream before decoding, so repeated calls return the same text.
        /// </summary>
        public string getXMLstring()
        {
            if (this.stream != null)
            {
                this.stream.Seek(0, SeekOrigin.Begin);
                StreamReader reader = new StreamReader(this.stream, Encoding.UTF8);
                String result = reader.ReadToEnd();
                return result;
            }

            return null;
        }


        public static string fixCFDEnums(string xmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            return fixCFDEnums(doc).OuterXml;
        }

        /// <summary>
        /// Trims whitespace from the impuesto attribute of each Traslado and Retencion and from
        /// tipoDeComprobante, matching by local name under a root named Comprobante, so " X "
        /// reaches enumeration checks as "X".
        /// </summary>
        public static XmlDocument fixCFDEnums(XmlDocument xmlDocument)
        {
            XmlNodeList elemList = xmlDocument.SelectNodes("/*[local-name()='Comprobante']/*[local-name()='Impuestos']/*[local-name()='Traslados']/*[local-name()='Traslado']/@impuesto");
            foreach (XmlNode node in elemList)
            {
                node.Value = node.Value.Trim();
            }

            elemList = xmlDocument.SelectNodes("/*[local-name()='Comprobante']/*[local-name()='Impuestos']/*[local-name()='Retenciones']/*[local-name()='Retencion']/@impuesto");
            foreach (XmlNode node in elemList)
            {
                node.Value = node.Value.Trim();
            }

            elemList = xmlDocument.SelectNodes("/*[local-name()='Comprobante']/@tipoDeComprobante");
            foreach (XmlNode node in elemList)
            {
                node.Value = node.Value.Trim();
            }
            return xmlDocument;
        }



        public string getXMLFixed()
        {
            // Removes only the first Addenda found, in any namespace, per call, and modifies
            // docFixed itself.
            XmlNodeList packs = this.docFixed.GetElementsByTagName("Addenda", "*");
            if (packs != null && packs.Count > 0)
            {
                packs[0].ParentNode.RemoveChild(packs[0]);
            }
            docFixed = fixCFDEnums(docFixed);
            return docFixed.OuterXml;
        }

        /*
         * Retorna True si no encontro el namespace del nodo Comprobante y lo agrego, en caso contrario retorna False
         */
        public bool validateNamespacesAndFix()
        {
            bool isNamespaceNotFound = false;
            switch (version)
            {
                case "3.3":
                case "3.0":
                case "3.2":
                    if (this.validateNamespaceElementFix(ValidRootTagNames.kComprobante, "http://www.sat.gob.mx/cfd/3"))
                    {
                        // Adding an xmlns attribute does not move existing nodes into that
                        // namespace, so the document is serialised and reloaded to re-parse the
                        // root; the missing namespace is still recorded as an error.
                        this.docFixed.LoadXml(this.getXMLFixed());
                        if (messageResult == null) messageResult = new List<ValidationMessageResult>();
                        messageResult.Add(new ValidationMessageResult(TypeValidationResult.Error, "No se encontró el namespace del nodo Comprobante"));
                        isErrorWarning = true;
                        isNamespaceNotFound = true;
                    }
                    break;
                case "2.0":
                case "2.2":
                    if (this.validateNamespaceElementFix(ValidRootTagNames.kComprobante, "http://www.sat.gob.mx/cfd/2"))
                    {
                        this.docFixed.LoadXml(this.getXMLFixed());
                        if (messageResult == null) messageResult = new List<ValidationMessageResult>();
                        messageResult.Add(new ValidationMessageResult(TypeValidationResult.Error, "No se encontró el namespace del nodo Comprobante"));
                        isErrorWarning = true;
                        isNamespaceNotFound = true;
                    }
                    break;
            }
            return isNamespaceNotFound;
        }


        /// <summary>
        /// Looks at the first element with that local name in any namespace; if it has no
        /// namespace, inserts xmlns:cfdi for prefix cfdi, or plain xmlns for no prefix, as its
        /// first attribute. Returns false when the element is missing or already namespaced.
        /// </summary>
        private bool validateNamespaceElementFix(string elementName, string setNamespace)
        {
            XmlNodeList packs = this.docFixed.GetElementsByTagName(elementName, "*");
            XmlElement elem = (XmlElement)packs[0];
            string prefix = elem != null ? elem.Prefix : null;
            if (elem != null && elem.NamespaceURI == "")
            {
                XmlAttribute attr = this.docFixed.CreateAttribute("xmlns" + (!String.IsNullOrEmpty(prefix) ? ":" : "") + prefix);
                attr.Value = setNamespace;
                packs[0].Attributes.InsertBefore(attr, packs[0].Attributes[0]);
                return true;
            }
            return false;
        }



        /// <summary>
        /// Static counterpart of getXMLstring for callers holding only bytes.
        /// </summary>
        public static string getXMLStringByBytes(byte[] byteComprobant)
        {
            MemoryStream stream = new MemoryStream(byteComprobant);
            if (stream != null)
            {
                stream.Seek(0, SeekOrigin.Begin);
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                String result = reader.ReadToEnd();
                return result;
            }
            return null;
        }

        private void ValidationCallBack(Object sender, ValidationEventArgs args)
        {
            // Messages mentioning TimbreFiscalDigital are dropped and leave isErrorWarning
            // unchanged.
            if (args.Message.Contains("TimbreFiscalDigital"))
            {
                return;
            }
            isErrorWarning = true;
            TypeValidationResult typeValidation;
            // Warnings and errors alike are recorded as TypeValidationResult.Error.
            if (args.Severity == XmlSeverityType.Warning)
            {
                typeValidation = TypeValidationResult.Error;
            }
            else
            {
                typeValidation = TypeValidationResult.Error;
            }
            if (messageResult == null) messageResult = new List<ValidationMessageResult>();
            messageResult.Add(new ValidationMessageResult(typeValidation, args.Message));
        }




    }

    public class ValidRootTagNames
    {
        public const string kComprobante = "Comprobante";
        public const string kRetenciones = "Retenciones";
    }

    public class XMLNodesInformation
    {
        public XmlNodeList elemList;
        public string lRootTagName = "";
    }


    /// <summary>
    /// String fields start empty, not null; Version and FechaComprobante drive checks 1.3 and 1.4.
    /// </summary>
    public class ComprobanteBasicInfo
    {
        public string RFCEmisor = "";
        public string RFCReceptor = "";
        public string Version = "";
        public string Certificado = "";
        public string NoCertificado = "";
        public string Sello = "";
        public string Serie = "";
        public string Folio = "";
        public string NoAprobacion = "";
        public string AnoAprobacion = "";
        public DateTime FechaComprobante;
        public bool ComplementoRegistroFiscal;
        public DSLCommon.MetadataType documentType;
    }
}
