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
            // Validates a comprobante against local copies of the schemas named in its
            // schemaLocation attributes; names with no file in PathXSD are skipped rather than
            // fetched.
            string xsdPath = new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "PathXSD");
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                // Malformed XML is not thrown; it returns an error response carrying the parser's
                // message and the original text.
                return new ValidateXMLResponse { HasError = true, ErrorMessage = new[] { ex.Message }, xmlValid = xml };
            }
            // Each schemaLocation holds whitespace-separated namespace and location pairs; only
            // tokens ending in .xsd are kept, reduced to their file names, so a location ending in
            // /cfdv33.xsd becomes cfdv33.xsd under PathXSD.
            var schemaFiles = doc.SelectNodes("//@*[local-name()='schemaLocation']").Cast<XmlNode>()
                .SelectMany(location => Regex.Split(location.Value.Trim(), @"\s+"))
                .Where(s => s.EndsWith(".xsd")).Select(s => Path.Combine(xsdPath, Path.GetFileName(s))).Where(File.Exists);
            return Util.ValidateXml(xml, schemaFiles);
        }
    }
}
