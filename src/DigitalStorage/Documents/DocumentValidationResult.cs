using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Resultado de la validación de un comprobante, que lo referencia.
    /// </summary>
    public class DocumentValidationResult : MetadataDocument
    {
        public DocumentValidationResult(string indexName, Guid guidDocument) : base(indexName, guidDocument, MetadataType.ValidationResult) { }

        public DocumentValidationResult(string indexName) : base(indexName, Guid.Empty, MetadataType.ValidationResult) { }
    }
}
