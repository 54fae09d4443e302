using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;

namespace DSLCommon
{
    public static class Util
    {
        /// <summary>
        /// Aplica la transformación XSLT de la cadena original al XML.
        /// </summary>
        public static string generaCadenaOriginal(string xsltPath, string xml)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            // A relative path resolves against the process's current directory.
            xslt.Load(Path.GetFullPath(xsltPath));
            // A U+FEFF kept from decoding would sit before the XML declaration and make XmlReader
            // fail; every U+FEFF is removed, including any inside text.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml.Replace("\uFEFF", ""))))
            using (StringWriter writer = new StringWriter())
            {
                xslt.Transform(reader, null, writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Valida el XML contra los esquemas (archivos XSD); los mensajes de error quedan en la respuesta.
        /// </summary>
        public static ValidateXMLResponse ValidateXml(string xml, System.Collections.Generic.IEnumerable<string> schemaFiles)
        {
            System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.ValidationEventHandler += (sender, args) => errors.Add(args.Message);
            try
            {
                foreach (string file in schemaFiles)
                {
                    XmlDocument xsd = new XmlDocument();
                    xsd.Load(file);
                    // A schema without targetNamespace gives an empty string and is keyed under
                    // it.
                    string target = xsd.DocumentElement.GetAttribute("targetNamespace");
                    // Only the first file for each namespace is added; later files with the same
                    // targetNamespace are skipped.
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
            // xmlValid always carries the input unchanged, valid or not.
            return new ValidateXMLResponse { HasError = errors.Count > 0, ErrorMessage = errors.ToArray(), xmlValid = xml };
        }

        /// <summary>
        /// Quita los caracteres que no son válidos en XML 1.0 (los pares sustitutos completos sí lo son).
        /// </summary>
        public static string removeInvalidCharacters(string xml)
        {
            return xml == null ? null : Regex.Replace(xml, @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[^\x09\x0A\x0D\x20-\uD7FF\uD800-\uDFFF\uE000-\uFFFD]", "").Replace("\uFEFF", "");
        }

        /// <summary>
        /// Hash SHA-1 (hexadecimal) del texto.
        /// </summary>
        public static string GetHashCodeFromString(string s)
        {
            // Text is hashed as UTF-8; the result is 40 uppercase hex digits.
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        /// <summary>
        /// Número de certificado SAT: el número de serie del certificado, cuyos bytes son dígitos ASCII.
        /// </summary>
        public static string getCertNumber(X509Certificate2 cert)
        {
            string hex = cert.SerialNumber;
            StringBuilder sb = new StringBuilder();
            // SerialNumber is big-endian hex; each pair of digits becomes one character, so
            // "3230303031" gives "20001". An odd last digit is ignored.
            for (int i = 0; i + 1 < hex.Length; i += 2)
                sb.Append((char)Convert.ToByte(hex.Substring(i, 2), 16));
            return sb.ToString();
        }
    }
}
