namespace DSLCommon.PAC
{
    /// <summary>
    /// Folio fiscal (UUID) que se solicita cancelar.
    /// </summary>
    public class CancelacionFolios
    {
        public string UUID { get; set; }
    }
}
