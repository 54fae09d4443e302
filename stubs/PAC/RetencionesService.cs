// Stand-in for the PAC's SOAP web reference RetencionesService (Retenciones stamping); see PacStandIn.
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;

namespace RetencionesService
{
    [System.Web.Services.WebServiceBinding(Name = "BritevexSoap")]
    public class Britevex : SoapHttpClientProtocol
    {
        /// <summary>
        /// Here getStamp sends no SOAP request and ignores controlTag, unlike a web-service proxy;
        /// the UUID, date and SAT seal come from PAC.PacStandIn.
        /// </summary>
        public getStampResult getStamp(retenciones comprobante, ControlTag controlTag)
        {
            string uuid, selloSAT;
            DateTime fecha;
            PAC.PacStandIn.Stamp(comprobante.Sello, out uuid, out fecha, out selloSAT);
            return new getStampResult
            {
                TFD = new TimbreFiscalDigital { version = "1.0", UUID = uuid, FechaTimbrado = fecha, selloCFD = comprobante.Sello, noCertificadoSAT = PAC.PacStandIn.CertificateNumber, selloSAT = selloSAT }
            };
        }
    }

    [XmlRoot("Retenciones", Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public class retenciones
    {
        [XmlAttribute] public string Sello { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    public class ControlTag
    {
        public string GuidDSL { get; set; }
        public string Rfc { get; set; }
        public string TimeZone { get; set; }
    }

    public class getStampResult
    {
        public TimbreFiscalDigital TFD { get; set; }
    }

    [XmlRoot("TimbreFiscalDigital", Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    public class TimbreFiscalDigital
    {
        [XmlAttribute] public string version { get; set; }
        [XmlAttribute] public string UUID { get; set; }
        [XmlAttribute] public DateTime FechaTimbrado { get; set; }
        [XmlAttribute] public string selloCFD { get; set; }
        [XmlAttribute] public string noCertificadoSAT { get; set; }
        [XmlAttribute] public string selloSAT { get; set; }
    }
}
