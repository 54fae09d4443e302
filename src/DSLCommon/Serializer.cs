/*
 * Converts objects to and from XML text. It uses XmlSerializer and falls back to
 * DataContractSerializer only when XmlSerializer cannot build a mapping and the type carries
 * [DataContract]. Output has no XML declaration, and root namespaces come either from the object's
 * own XmlNamespaceDeclarations property or from its XmlRoot attribute. The class also loads XML
 * into an element and unpacks GZip data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// Serialización XML (XmlSerializer; DataContractSerializer para los contratos que XmlSerializer no admite).
    /// </summary>
    public static class Serializer
    {
        private static readonly XmlWriterSettings _writerSettings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };

        public static string SerializeObject<T>(T obj)
        {
            // The runtime type is used, so a ReferenceApp passed as MetadataAppValue keeps its own
            // mapping; a null object falls back to T.
            return SerializeObject(obj, obj == null ? typeof(T) : obj.GetType());
        }

        public static string SerializeObject(object value, Type type)
        {
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, _writerSettings))
                {
                    XmlSerializer serializer = CreateSerializer(type);
                    // Types such as DoctoDigital_1_0 supply their own namespaces. Others get only
                    // the XmlRoot namespace as the default, which also keeps the xsi and xsd
                    // declarations out of the output.
                    if (serializer != null && type.GetProperties().Any(p => p.IsDefined(typeof(XmlNamespaceDeclarationsAttribute), false)))
                        serializer.Serialize(writer, value);
                    else if (serializer != null)
                        serializer.Serialize(writer, value, new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", RootNamespace(type)) }));
                    else
                        new DataContractSerializer(type).WriteObject(writer, value);
                }
                // Read only after the inner using has disposed the XmlWriter, which flushes it;
                // reading earlier could return partial text.
                return sw.ToString();
            }
        }

        /// <summary>
        /// Objeto del XML; sin XML, el valor por omisión de T.
        /// </summary>
        public static T DeserializeObject<T>(string xml)
        {
            // Null, empty or whitespace input returns default(T) instead of throwing.
            if (string.IsNullOrWhiteSpace(xml))
                return default(T);
            XmlSerializer serializer = CreateSerializer(typeof(T));
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                if (serializer != null)
                    return (T)serializer.Deserialize(reader);
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        /// <summary>
        /// Serializa agregando el namespace indicado con el prefijo indicado.
        /// </summary>
        public static string SerializeObjectAddingNamespace(object obj, string ns, string prefix)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(prefix, ns);
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, _writerSettings))
                    new XmlSerializer(obj.GetType(), ns).Serialize(writer, obj, namespaces);
                return sw.ToString();
            }
        }

        public static XmlElement GetXMLElement(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// Descomprime un contenido GZip; un contenido sin comprimir se devuelve tal cual.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            // 0x1f 0x8b are the GZip magic bytes. Null input, input shorter than two bytes and
            // input with any other start are returned unchanged.
            if (data == null || data.Length < 2 || data[0] != 0x1f || data[1] != 0x8b)
                return data;
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string RootNamespace(Type type)
        {
            XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
            // No XmlRoot, or one without a Namespace, gives the empty namespace.
            return root == null ? "" : root.Namespace ?? "";
        }

        private static XmlSerializer CreateSerializer(Type type)
        {
            try
            {
                return new XmlSerializer(type);
            }
            catch (InvalidOperationException)
            {
                // Only DataContract types get null, which sends callers to DataContractSerializer;
                // any other type rethrows the original error.
                if (type.IsDefined(typeof(DataContractAttribute), false))
                    return null;
                throw;
            }
        }
    }
}
