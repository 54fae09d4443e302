/*
 * Storage document kinds, where alias names share one numeric value so that different names map to
 * the same kind.
 */
namespace DSLCommon
{
    /// <summary>
    /// Tipo de documento del almacén. Los nombres de un mismo tipo comparten valor.
    /// </summary>
    public enum MetadataType
    {
        /// <summary>
        /// CFD is 0, so an unset MetadataType is CFD. Enum.ToString of an aliased value may return
        /// any of its names.
        /// </summary>
        CFD = 0,
        Invoice = CFD,
        /// <summary>
        /// Value 1 has no name, so (MetadataType)1 formats as "1".
        /// </summary>
        CFDI = 2,
        CFDI22 = CFDI,
        V_2_0 = CFDI,
        Receipts = CFDI,
        Factura = CFDI,
        Recepcion_Factura = CFDI,
        Retencion = 3,
        Retentions = Retencion,
        RetencionPagos = Retencion,
        RetencionesPagos_1_0 = Retencion,
        Recepcion_Retenciones = Retencion,
        Certificate = 4,
        DigitalCertificate = Certificate,
        ValidationResult = 5,
        ElectronicAccounting = 6,
        BriefAccounting = 7,
        AccountingCatalog = 8,
        AuxCatalog = 9,
        AuxFolios = 10,
        ElectronicAccounting_3_3 = 11,
        BriefAccounting_3_3 = 12,
        AccountingCatalog33 = 13,
        AuxCatalog33 = 14,
        AuxFolios33 = 15,
        DigitalDocument = 16,
        DPIVA = 17,
        ComplementoNomina = 18,
        ComplementoPago = 19,
        Other = 20,
        XML_Other = Other,
    }
}
