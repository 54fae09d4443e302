/*
 * XmlSerializer mapping for a signed digital document. The root attributes carry the version,
 * certificate number, certificate and signature, and the Emisor element carries the issuer's RFC
 * and an optional legal representative. Each level keeps unmapped attributes in AnyAttr, and the
 * root keeps unmapped child elements in Any, so a document that is read and written again keeps
 * content these classes don't model.
 */
using System.Xml;
using System.Xml.Serialization;
using DSLCommon.Interface;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Documento digital 1.0, firmado por su emisor o por su representante legal. Los atributos y nodos que no se
    /// usan se conservan en las propiedades Any.
    /// </summary>
    [XmlRoot("DoctoDigital", Namespace = "http://www.sat.gob.mx/esquemas/DoctoDigital/1")]
    [XmlType(Namespace = "http://www.sat.gob.mx/esquemas/DoctoDigital/1")]
    public class DoctoDigital_1_0 : IDocumentBase
    {
        /// <summary>
        /// Serializer.SerializeObject detects this attribute and then writes the namespaces held
        /// here instead of its own default, so prefixes read from the input are written back.
        /// </summary>
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string NumCert { get; set; }
        [XmlAttribute] public string Cert { get; set; }
        [XmlAttribute] public string Firma { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }

        public DoctoDigitalEmisor Emisor { get; set; }

        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/DoctoDigital/1")]
    public class DoctoDigitalEmisor
    {
        [XmlAttribute] public string ERFC { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
        public DoctoDigitalEmisorERepresentanteLegal ERepresentanteLegal { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/DoctoDigital/1")]
    public class DoctoDigitalEmisorERepresentanteLegal
    {
        [XmlAttribute] public string ERFCRep { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }
}
