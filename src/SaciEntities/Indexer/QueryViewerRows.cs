using System.Collections.Generic;

namespace SaciEntities.Indexer
{
    /// <summary>
    /// Renglones de una búsqueda en el almacén: el nombre de archivo de cada documento encontrado (almacén "Lucene")
    /// o la lista de sus términos en JSON (almacén "SQL").
    /// </summary>
    public class QueryViewerRows
    {
        public List<string> rows { get; set; } = new List<string>();
    }

    /// <summary>
    /// Término indexado de un documento.
    /// </summary>
    public class IndexTerm
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
