// Stand-in for the PAC's SOAP web reference CFDStamp.Stamping2 (CFDI stamping); see PacStandIn.
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;

namespace CFDStamp.Stamping2
{
    [System.Web.Services.WebServiceBinding(Name = "BritevexSoap")]
    public class Britevex : SoapHttpClientProtocol
    {
        public getStampResult getStamp(Comprobante comprobante, ControlTag controlTag)
        {
            string uuid, selloSAT;
            DateTime fecha;
            // Stamps locally through PacStandIn and ignores controlTag, whereas a generated
            // SoapHttpClientProtocol proxy sends both arguments to the web service in a SOAP
            // request and returns the service's reply.
            PAC.PacStandIn.Stamp(comprobante.sello, out uuid, out fecha, out selloSAT);
            return new getStampResult
            {
                TFD = new TimbreFiscalDigital { version = "1.0", UUID = uuid, FechaTimbrado = fecha, selloCFD = comprobante.sello, noCertificadoSAT = PAC.PacStandIn.CertificateNumber, selloSAT = selloSAT }
            };
        }
    }

    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class Comprobante
    {
        [XmlAttribute] public string sello { get; set; }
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
