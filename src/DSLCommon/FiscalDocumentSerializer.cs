namespace DSLCommon
{
    /// <summary>
    /// XML de los documentos fiscales tal como se guardan y se transforman en su cadena original. Las fechas de los
    /// documentos se conservan como texto, por lo que el huso horario de la empresa no las altera.
    /// </summary>
    public static class FiscalDocumentSerializer
    {
        public static string SerializeComprobante(CFD.Comprobante comprobante, string timeZone)
        {
            return Serializer.SerializeObject(comprobante);
        }

        public static string SerializeComprobante(CFDI.Comprobante comprobante, string timeZone)
        {
            return Serializer.SerializeObject(comprobante);
        }
    }
}
