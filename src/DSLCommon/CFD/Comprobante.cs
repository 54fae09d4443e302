/*
 * XmlSerializer mapping for CFD 2 comprobantes. It binds version, seal, certificate number,
 * certificate, the issuer's rfc and the Addenda, and keeps every other attribute and child element
 * in the Any collections so they survive reading and rewriting. All types use the cfd/2 namespace,
 * so an element in any other namespace does not bind to them.
 */
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon.CFD
{
    /// <summary>
    /// Comprobante CFD 2.x. Los atributos y nodos que no se usan se conservan en las propiedades Any.
    /// </summary>
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/2")]
    [XmlType(Namespace = "http://www.sat.gob.mx/cfd/2")]
    public class Comprobante
    {
        /// <summary>
        /// Keeps the namespace prefixes that were read, so they are written back when the document
        /// is serialized again.
        /// </summary>
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        [XmlAttribute] public string version { get; set; }
        [XmlAttribute] public string sello { get; set; }
        [XmlAttribute] public string noCertificado { get; set; }
        [XmlAttribute] public string certificado { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }

        public ComprobanteEmisor Emisor { get; set; }

        /// <summary>Receptor, Conceptos, Impuestos y Complemento.</summary>
        [XmlAnyElement] public XmlElement[] Any { get; set; }

        public ComprobanteAddenda Addenda { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/2")]
    public class ComprobanteEmisor
    {
        [XmlAttribute] public string rfc { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/2")]
    public class ComprobanteAddenda
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }
}
