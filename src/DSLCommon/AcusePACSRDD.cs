using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// Acuse del PSRDD de un documento digital.
    /// </summary>
    [XmlRoot("AcusePACSRDD")]
    public class AcusePACSRDD
    {
        [XmlElement("AcuseDoctoDigital", typeof(AcuseDoctoDigital))]
        public object Item { get; set; }

        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }

    public class AcuseDoctoDigital
    {
        public AcuseDoctoDigitalAcuseTipoDoctoDigital AcuseTipoDoctoDigital { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }

    public class AcuseDoctoDigitalAcuseTipoDoctoDigital
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Datos del timbrado de un documento digital que se guardan en sus metadatos.
    /// </summary>
    public class AdditionalDoctoDigital
    {
        public string EmisionDate { get; set; }
        public string PdfAcknowledgmentGuid { get; set; }
        public string XmlAcknowledgmentGuid { get; set; }
        public string OperationNum { get; set; }
        public string PeriodDesc { get; set; }
        public string FileName { get; set; }
    }
}
