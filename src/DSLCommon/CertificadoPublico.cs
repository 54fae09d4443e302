/*
 * Plain data holders for certificate details, status and kind; Certificado.CertificateInf fills
 * CertificateInfo from an X509 certificate.
 */
using System;

namespace DSLCommon
{
    /// <summary>
    /// Desconocido comes first here and in CertificateSATType, so it is the default value 0 of both
    /// enums.
    /// </summary>
    public enum CertificateInfoActualCSDStatus { Desconocido, Activo, Caducado, Revocado }

    public enum CertificateSATType { Desconocido, CSD, FIEL }

    public class CertificateInfo
    {
        public string SerialNumber { get; set; }
        public string IssuerName { get; set; }
        public string SubjectName { get; set; }
        /// <summary>
        /// Certificado.CertificateInf sets neither this nor ActualCSDStatus, so there they stay
        /// false and Desconocido.
        /// </summary>
        public bool IsTestingCertificate { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CertificateInfoActualCSDStatus ActualCSDStatus { get; set; }
    }

    /// <summary>
    /// Certificado público (base64) con su información.
    /// </summary>
    public class CertificadoPublico
    {
        public CertificateInfo CertificateInf { get; set; }
        public string LlavePublica { get; set; }
        public string Version { get; set; }
        public CertificateSATType CertificateSATType { get; set; }
    }
}
