using DSLCommon;

namespace DigitalStorage.Interface
{
    /// <summary>
    /// Documento del almacén que se carga desde sus metadatos.
    /// </summary>
    public interface IDocument
    {
        void SetDocument(Metadata metadata);
    }
}
