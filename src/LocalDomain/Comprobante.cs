namespace LocalDomain
{
    /// <summary>
    /// Sello y certificado de un comprobante.
    /// </summary>
    public class Comprobante
    {
        public string sello { get; set; }
        public string certificado { get; set; }
    }
}
