using System.Runtime.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// Aplicaciones de metadatos que acompañan a un documento del almacén.
    /// </summary>
    public enum MetadataAppType
    {
        DocumentStatus,
        ValidationResult,
        DocumentFilenameOrigin,
        AdditionalInfoRetentions,
        InvoiceStatus,
        OtraAplicacion,
        ResponsibleUserApp,
        Process,
        ReferenceApp,
        NotesApp,
        Status
    }

    /// <summary>
    /// Valor de una aplicación de metadatos enviado con un documento.
    /// </summary>
    [DataContract]
    public class MetadataApps
    {
        [DataMember]
        public MetadataAppType AppType { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
