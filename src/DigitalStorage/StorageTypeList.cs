using SaciReferences.ConfigurationServices;

namespace DigitalStorage
{
    public static class StorageTypeList
    {
        /// <summary>
        /// Tipo de almacén de la empresa ("Lucene" o "SQL"): la llave con su índice en la sección StorageType, o la llave Default.
        /// </summary>
        public static string getActualStorageName(string indexName, string level, bool useCache = true)
        {
            ConfigurationClient config = new ConfigurationClient();
            return config.GetValue("DigitalStorage", "StorageType", indexName) ?? config.GetValue("DigitalStorage", "StorageType", "Default");
        }
    }
}
