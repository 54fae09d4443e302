namespace DSLCommon.Reindexer
{
    /// <summary>
    /// Document is value 0, and canProcessIndexException receives it as an int.
    /// </summary>
    public enum IndexDictionaryCatalogRegisterType { Document }

    public static class IndexDiccionary
    {
        /// <summary>
        /// Lanza una excepción si el índice se está reconstruyendo. El almacén de este servicio escribe cada documento
        /// en su índice al guardarlo y no reconstruye índices, por lo que siempre se puede continuar.
        /// </summary>
        public static void canProcessIndexException(string dslGuid, int registerType)
        {
        }
    }
}
