/*
 * XmlSerializer mapping for CFDI 3 comprobantes. It binds version, date text, seal, certificate
 * number, certificate, the issuer rfc, Complemento and Addenda, and keeps all other attributes and
 * child elements in the Any collections. Every type uses the cfd/3 namespace.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using DSLCommon.Interface;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Comprobante CFDI 3.x (forma 3.2). Los atributos y nodos que no se usan se conservan en las propiedades Any.
    /// </summary>
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/3")]
    [XmlType(Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class Comprobante : IDocumentBase
    {
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        [XmlAttribute] public string version { get; set; }
        /// <summary>
        /// The date stays as raw text so it is written back exactly as read.
        /// </summary>
        [XmlAttribute("fecha")] public string fechaText { get; set; }
        [XmlAttribute] public string sello { get; set; }
        [XmlAttribute] public string noCertificado { get; set; }
        [XmlAttribute] public string certificado { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }

        /// <summary>
        /// Parsed again on every read with DateTime.Parse in the current culture, so a missing or
        /// unreadable date throws here rather than during deserialization.
        /// </summary>
        [XmlIgnore]
        public DateTime fecha { get { return DateTime.Parse(fechaText); } }

        public ComprobanteEmisor Emisor { get; set; }

        /// <summary>Receptor, Conceptos e Impuestos.</summary>
        [XmlAnyElement] public XmlElement[] Any { get; set; }

        /// <summary>
        /// Bound apart from Any, so the complement's child elements can be reached directly.
        /// </summary>
        public ComprobanteComplemento Complemento { get; set; }
        public ComprobanteAddenda Addenda { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteEmisor
    {
        [XmlAttribute] public string rfc { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteComplemento
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteAddenda
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }
}
