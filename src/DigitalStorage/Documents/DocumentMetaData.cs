/*
 * A plain Other-type document used only to read or write an index entry's metadata; the
 * one-argument constructor starts with Guid.Empty until GuidDocument is set.
 */
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Metadatos de cualquier documento del índice.
    /// </summary>
    public class DocumentMetaData : MetadataDocument
    {
        public DocumentMetaData(Guid guidDocument, string indexName) : base(indexName, guidDocument, MetadataType.Other) { }

        public DocumentMetaData(string indexName) : base(indexName, Guid.Empty, MetadataType.Other) { }
    }
}
