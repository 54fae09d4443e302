namespace DSLCommon
{
    /// <summary>
    /// Sello de un documento con los datos del certificado que lo selló.
    /// </summary>
    public class SealDataResult
    {
        /// <summary>
        /// Digital seal of the document, as opposed to the seal of the certificate in Certificate.
        /// </summary>
        public string DigitalSeal { get; set; }
        public string CertificateNumber { get; set; }
        public string Certificate { get; set; }
    }
}
