namespace Stamping.Common.Entities
{
    /// <summary>
    /// CFD sellado con el PFX de su contribuyente.
    /// </summary>
    public class CFD
    {
        public TaxPayers TaxPayers { get; set; }
        public string DigitalSeal { get; set; }
        public string NoCertificate { get; set; }
        public string Version { get; set; }
        public string Certificate { get; set; }
    }
}
