/*
 * XmlSerializer mapping for a retentions voucher. The root holds the signature attributes and the
 * retention key, Emisor holds the issuer, Complemento and Addenda hold opaque element lists, and
 * any other child element goes to Any. Unmapped attributes go to AnyAttr at each level.
 */
using System.Xml;
using System.Xml.Serialization;
using DSLCommon.Interface;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Comprobante de Retenciones e información de pagos 1.0. Los atributos y nodos que no se usan se conservan
    /// en las propiedades Any.
    /// </summary>
    [XmlRoot("Retenciones", Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    [XmlType(Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public class Retenciones : IDocumentBase
    {
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string NumCert { get; set; }
        [XmlAttribute] public string Cert { get; set; }
        [XmlAttribute] public string Sello { get; set; }
        /// <summary>
        /// This is a non-nullable enum with no Specified property, so it is always written, and
        /// when unset it is Item01. Attribute text outside the XmlEnum values makes deserialization
        /// fail.
        /// </summary>
        [XmlAttribute] public c_Retenciones CveRetenc { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }

        public RetencionesEmisor Emisor { get; set; }

        /// <summary>Receptor, Periodo, Totales.</summary>
        [XmlAnyElement] public XmlElement[] Any { get; set; }

        /// <summary>
        /// Members serialize in declaration order, so elements captured in Any are written after
        /// Emisor and before Complemento and Addenda.
        /// </summary>
        public RetencionesComplemento Complemento { get; set; }
        public RetencionesAddenda Addenda { get; set; }
    }

    /// <summary>Claves de retención del catálogo del SAT.</summary>
    public enum c_Retenciones
    {
        /// <summary>
        /// The XmlEnum text is what appears in the XML, while the underlying values run from 0 for
        /// Item01 to 24 for Item25.
        /// </summary>
        [XmlEnum("01")] Item01, [XmlEnum("02")] Item02, [XmlEnum("03")] Item03, [XmlEnum("04")] Item04,
        [XmlEnum("05")] Item05, [XmlEnum("06")] Item06, [XmlEnum("07")] Item07, [XmlEnum("08")] Item08,
        [XmlEnum("09")] Item09, [XmlEnum("10")] Item10, [XmlEnum("11")] Item11, [XmlEnum("12")] Item12,
        [XmlEnum("13")] Item13, [XmlEnum("14")] Item14, [XmlEnum("15")] Item15, [XmlEnum("16")] Item16,
        [XmlEnum("17")] Item17, [XmlEnum("18")] Item18, [XmlEnum("19")] Item19, [XmlEnum("20")] Item20,
        [XmlEnum("21")] Item21, [XmlEnum("22")] Item22, [XmlEnum("23")] Item23, [XmlEnum("24")] Item24,
        [XmlEnum("25")] Item25,
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public class RetencionesEmisor
    {
        [XmlAttribute] public string RFCEmisor { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public class RetencionesComplemento
    {
        /// <summary>
        /// Complemento content is kept as raw elements, whatever their namespace.
        /// </summary>
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public class RetencionesAddenda
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }
}
