/*
 * Index operations that MetadataDocument reaches through _serviceIndex; its duplicate checks
 * search by term with SearchDocument.
 */
using System.Collections.Generic;
using SaciEntities.Indexer;

namespace DigitalStorage
{
    public interface IDigitalStorage
    {
        QueryViewerRows SearchDocument(string indexName, string query);
        void DeleteFile(string indexName, string query, bool deleteReferences);
        void IndexDirectory_worker(Dictionary<string, object> args);
    }
}
