/*
 * Declares a service contract for RFC checks, XML schema validation and fetching a file over
 * HTTPS, and has classes that carry out the first two. Each RFC is trimmed and upper-cased, then
 * checked in order. Generic RFCs pass at once. Otherwise the pattern shape is checked, then the
 * embedded date, and for type 2 a search of the indexed CSD list. Schema validation collects every
 * error and warning as text instead of stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using SaciReferences.DigitalStorageServices;

namespace CFDStamp.Implement
{
    [ServiceContract]
    public interface IRFCVerificationServices
    {
        [OperationContract]
        List<RFCVerificationResult> VerificateRFC(string[] pRFCVerificate, int pVerificationType);

        [OperationContract]
        List<string> ValidateXmlSchema(string XmlToValidate, string XsdToValidate);

        [OperationContract]
        string getFileContentByHttps(string name, string path);
    }

    /// <summary>
    /// Resultado de verificar un RFC.
    /// </summary>
    [DataContract]
    public class RFCVerificationResult
    {
        [DataMember] public string RFC { get; set; }
        [DataMember] public bool IsValid { get; set; }
        /// <summary>Moral, Fisica o Generico.</summary>
        [DataMember] public string Type { get; set; }
        [DataMember] public string Description { get; set; }
    }

    /// <summary>
    /// Verificación de RFC: 1, su estructura según el SAT; 2, además, que tenga certificados en la lista de CSD indexada.
    /// </summary>
    public class RFCVerification
    {
        /// <summary>
        /// Any verification type other than kCSDList gets only the structure check.
        /// </summary>
        public const int kStructure = 1;
        public const int kCSDList = 2;

        /// <summary>
        /// Group 1 has 3 letters (Moral) or 4 (Fisica) taken from A-Z, Ñ and &amp;. Groups 2 to 4
        /// are year, month and day. Group 5 has three characters, and the last is a digit or A.
        /// Lowercase input would fail, which is why VerificateRFC upper-cases first.
        /// </summary>
        private static readonly Regex Structure = new Regex("^([A-ZÑ&]{3,4})([0-9]{2})([0-9]{2})([0-9]{2})([A-Z0-9]{2}[0-9A])$");
        /// <summary>
        /// These pass without the pattern, date or CSD checks.
        /// </summary>
        private static readonly string[] Generic = { "XAXX010101000", "XEXX010101000" };

        public List<RFCVerificationResult> VerificateRFC(string[] rfcs, int verificationType)
        {
            // A null entry becomes an empty string and fails the pattern. Results come back in
            // input order, one per RFC.
            return rfcs.Select(rfc => Verify((rfc ?? "").Trim().ToUpperInvariant(), verificationType)).ToList();
        }

        private static RFCVerificationResult Verify(string rfc, int verificationType)
        {
            RFCVerificationResult result = new RFCVerificationResult { RFC = rfc };
            Match match = Structure.Match(rfc);
            DateTime date;
            if (Generic.Contains(rfc))
            {
                result.Type = "Generico";
                result.IsValid = true;
                result.Description = rfc == "XAXX010101000" ? "RFC genérico para operaciones con el público en general." : "RFC genérico para operaciones con residentes en el extranjero.";
                return result;
            }
            if (!match.Success)
            {
                result.Description = "El RFC no tiene la estructura del SAT: 3 letras (persona moral) o 4 (persona física), fecha AAMMDD y homoclave de 3 caracteres.";
                return result;
            }
            // Type is set before the date check, so a result with a bad date still reports Moral
            // or Fisica.
            result.Type = match.Groups[1].Length == 3 ? "Moral" : "Fisica";
            // The two-digit year leaves the century to the calendar. An impossible date such as
            // 990230 fails, and IsValid stays false.
            if (!DateTime.TryParseExact(match.Groups[2].Value + match.Groups[3].Value + match.Groups[4].Value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                result.Description = "La fecha del RFC no es válida.";
                return result;
            }
            result.IsValid = true;
            result.Description = "El RFC tiene la estructura del SAT.";
            // Reached only after the pattern and date pass. IsValid is overwritten here, so a
            // well-formed RFC with no match in the index ends up invalid.
            if (verificationType == kCSDList)
            {
                result.IsValid = new DigitalStorageClient().SearchTextDocument(UpdateCSDList.CSD_LIST_INDEX_NAME, rfc, SearcherParamType.MetadataIgual).Length > 0;
                result.Description = result.IsValid ? "El RFC tiene certificados en la lista de CSD del SAT." : "El RFC no tiene certificados en la lista de CSD del SAT.";
            }
            return result;
        }
    }

    public class ValidateXMLAgainstXSD
    {
        /// <summary>
        /// Mensajes (errores y advertencias) de validar el XML contra el esquema; ninguno si es válido.
        /// </summary>
        public List<string> validateXMLXSD(string xml, string xsd)
        {
            List<string> messages = new List<string>();
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings { ValidationType = System.Xml.ValidationType.Schema };
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            // Schema problems are collected as "Severity: message" text through this handler
            // instead of being thrown.
            settings.ValidationEventHandler += (sender, args) => messages.Add(args.Severity + ": " + args.Message);
            try
            {
                // A schema that cannot be read, or XML that is not well formed, throws instead of
                // raising an event. It is caught and added as "Error: ..." text, and reading stops
                // at that point.
                settings.Schemas.Add(System.Xml.Schema.XmlSchema.Read(new System.IO.StringReader(xsd), null));
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml), settings))
                    while (reader.Read()) { }
            }
            catch (Exception ex)
            {
                messages.Add("Error: " + ex.Message);
            }
            // An empty list means the XML is valid against the schema.
            return messages;
        }
    }
}
