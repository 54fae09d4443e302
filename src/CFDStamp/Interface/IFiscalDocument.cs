namespace CFDStamp.Interface
{
    /// <summary>
    /// Documento fiscal que se sella con el certificado de su emisor.
    /// </summary>
    public interface IFiscalDocument
    {
        void Issue(string password);
        string GetOriginalStringComprobante();
        string GetOriginalStringTimbreFiscal(string xml);
    }
}
