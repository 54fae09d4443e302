using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DSLCommon;
using SaciReferences.ConfigurationServices;

namespace Validator
{
    public class ValidateComprobanteSchema
    {
        /// <summary>
        /// Valida el XML contra los esquemas (de la carpeta PathXSD) que nombra su schemaLocation.
        /// </summary>
        public ValidateXMLResponse ValidaComprobante(string xml)
        {
            List<string> errors = new List<string>();
            string xsdPath = new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "PathXSD");
            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.ValidationEventHandler += (sender, args) => errors.Add(args.Message);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                foreach (XmlNode location in doc.SelectNodes("//@*[local-name()='schemaLocation']"))
                    foreach (string file in Regex.Split(location.Value.Trim(), @"\s+").Where(s => s.EndsWith(".xsd")).Select(s => Path.Combine(xsdPath, Path.GetFileName(s))))
                        if (File.Exists(file))
                        {
                            XmlDocument xsd = new XmlDocument();
                            xsd.Load(file);
                            string target = xsd.DocumentElement.GetAttribute("targetNamespace");
                            if (!settings.Schemas.Contains(target))
                                settings.Schemas.Add(target, file);
                        }
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    while (reader.Read()) { }
            }
            catch (XmlException ex)
            {
                errors.Add(ex.Message);
            }
            return new ValidateXMLResponse { HasError = errors.Count > 0, ErrorMessage = errors.ToArray(), xmlValid = xml };
        }
    }
}
