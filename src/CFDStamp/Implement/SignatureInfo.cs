namespace CFDStamp.Implement
{
    /// <summary>
    /// Pairs a base64 certificate with the base64 signature it produced.
    /// </summary>
    public class SignatureInfo
    {
        /// <summary>
        /// Representa el certificado X509 en base64
        /// </summary>
        public string certificate;

        /// <summary>
        /// Representa la firma en base64
        /// </summary>
        public string signature;
    }
}
