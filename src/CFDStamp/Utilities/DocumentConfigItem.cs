namespace CFDStamp.Utilities
{
    /// <summary>
    /// Elemento (tipo, llave, valor) de una sección de StampDocument.config.
    /// </summary>
    public class DocumentConfigItem
    {
        public string Type { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
