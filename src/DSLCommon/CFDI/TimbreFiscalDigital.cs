/*
 * XmlSerializer mapping for a stamp element. Every attribute is kept as a string, so dates and
 * seals round-trip as the exact text read, and unknown attributes land in AnyAttr.
 */
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Timbre Fiscal Digital 1.0.
    /// </summary>
    [XmlRoot("TimbreFiscalDigital", Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    [XmlType(Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    public class TimbreFiscalDigital
    {
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        /// <summary>
        /// The lower-case name matches the attribute name in the XML, as do selloCFD,
        /// noCertificadoSAT and selloSAT.
        /// </summary>
        [XmlAttribute] public string version { get; set; }
        [XmlAttribute] public string UUID { get; set; }
        [XmlAttribute] public string FechaTimbrado { get; set; }
        [XmlAttribute] public string selloCFD { get; set; }
        [XmlAttribute] public string noCertificadoSAT { get; set; }
        [XmlAttribute] public string selloSAT { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }
}
