namespace DSLCommon.Interface
{
    /// <summary>
    /// Marca los documentos que maneja el almacén.
    /// </summary>
    public interface IDocumentBase
    {
    }
}
