using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// Certificado de sello digital guardado con su llave privada: ambos en base64, la llave en PKCS#8 cifrado como la entrega el SAT.
    /// </summary>
    public class Certificado
    {
        public string LlavePrivada { get; set; }
        public string LlavePublica { get; set; }

        [XmlIgnore]
        public CertificateInfo CertificateInf
        {
            get
            {
                X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(LlavePublica));
                return new CertificateInfo
                {
                    SerialNumber = Util.getCertNumber(x509),
                    IssuerName = x509.IssuerName.Name,
                    SubjectName = x509.SubjectName.Name,
                    NotBefore = x509.NotBefore,
                    NotAfter = x509.NotAfter
                };
            }
        }
    }
}
