/*
 * XmlSerializer mapping for an SAT cancellation request that carries the issuer RFC, a date, the
 * UUIDs to cancel and an XML-DSig Signature element. The signature types follow the XML-DSig
 * layout. SignedInfo names the canonicalization and signature algorithms and one Reference with
 * its transforms and digest. SignatureValue holds the signature, and KeyInfo carries the signer's
 * X.509 issuer, serial number and certificate.
 */
using System;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Solicitud de cancelación de CFDI del SAT, firmada con XML-DSig.
    /// </summary>
    [XmlRoot("Cancelacion", Namespace = "http://cancelacfd.sat.gob.mx")]
    [XmlType(Namespace = "http://cancelacfd.sat.gob.mx")]
    public class Cancelacion
    {
        /// <summary>
        /// Each UUID is its own Folios element placed directly under Cancelacion, with no wrapping
        /// container element.
        /// </summary>
        [XmlElement("Folios")]
        public CancelacionFolios[] Folios { get; set; }

        [XmlElement(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public SignatureType Signature { get; set; }

        [XmlAttribute]
        public string RfcEmisor { get; set; }

        /// <summary>
        /// Written as xs:dateTime. Whether an offset or Z appears depends on the value's
        /// DateTimeKind.
        /// </summary>
        [XmlAttribute]
        public DateTime Fecha { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://cancelacfd.sat.gob.mx")]
    public class CancelacionFolios
    {
        public string UUID { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class SignatureType
    {
        public SignedInfoType SignedInfo { get; set; }
        /// <summary>
        /// Byte arrays marked base64Binary are written as base64 text and decoded from it on read.
        /// </summary>
        [XmlElement(DataType = "base64Binary")] public byte[] SignatureValue { get; set; }
        public KeyInfoType KeyInfo { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class SignedInfoType
    {
        public CanonicalizationMethodType CanonicalizationMethod { get; set; }
        public SignatureMethodType SignatureMethod { get; set; }
        public ReferenceType Reference { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class CanonicalizationMethodType
    {
        [XmlAttribute(DataType = "anyURI")] public string Algorithm { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class SignatureMethodType
    {
        [XmlAttribute(DataType = "anyURI")] public string Algorithm { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class ReferenceType
    {
        /// <summary>
        /// Serialized as a Transforms wrapper element holding one Transform child per entry.
        /// </summary>
        [XmlArrayItem("Transform", IsNullable = false)] public TransformType[] Transforms { get; set; }
        public DigestMethodType DigestMethod { get; set; }
        [XmlElement(DataType = "base64Binary")] public byte[] DigestValue { get; set; }
        [XmlAttribute(DataType = "anyURI")] public string URI { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class TransformType
    {
        [XmlAttribute(DataType = "anyURI")] public string Algorithm { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class DigestMethodType
    {
        [XmlAttribute(DataType = "anyURI")] public string Algorithm { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class KeyInfoType
    {
        public X509DataType X509Data { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class X509DataType
    {
        public X509IssuerSerialType X509IssuerSerial { get; set; }
        [XmlElement(DataType = "base64Binary")] public byte[] X509Certificate { get; set; }
    }

    [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class X509IssuerSerialType
    {
        public string X509IssuerName { get; set; }
        /// <summary>
        /// Kept as text, so serial numbers of any size are held without numeric limits.
        /// </summary>
        public string X509SerialNumber { get; set; }
    }
}
