/*
 * Keeps a searchable storage index of authorised CFD folio ranges and answers range lookups
 * against it. Update indexes a pipe-delimited text file and finds its last data record to describe
 * coverage. It stores a serialized InformationList as the index's text tag, together with alias
 * metadata. Searches by RFC and series parse each hit into a RecordFolioCFD, from which the range
 * containing a folio is picked. getStatusMetadataInfo shares the static tag cache, metadata and
 * update flag with Update, and reads tags from storage only when nothing is cached.
 */
using CFDStamp.Entities;
using DSLCommon;
using Newtonsoft.Json;
using SaciReferences.DigitalStorageServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CFDStamp.Implement
{
    class FoliosCFDList
    {

        #region Constantes

        /// <summary>
        /// Group 2 is the approval number and group 3 the four-digit approval year. Greedy group 1
        /// backtracks until the rest fits, so "X|12345|2010|A|1|100" gives $2 = "12345|" and $3 =
        /// "2010|".
        /// </summary>
        public const string REGEXP_RECORD = @"(.*\|)(\d*\|)(\d{4}\|)(.*\|)(.*)";
        public const string FOLIOS_CFD_LIST_INDEX_NAME = "FoliosCFD";
        public const string FOLIOS_CFD_LIST_INDEX_ALIAS = "Folios CFD del SAT";

        #endregion

        #region Propiedades
        /// <summary>
        /// Cached text tag holding the serialized status; null means not loaded, which makes
        /// getStatusMetadataInfo read tags from storage.
        /// </summary>
        private static IndexTag metDatList;
        private static SaciReferences.DigitalStorageServices.IndexMetadata indexMetadata;

        /// <summary>
        /// True only while Update runs; getStatusMetadataInfo then reports "Actualizando" without
        /// touching storage.
        /// </summary>
        private static bool updateInProcess_field = false;

        /// <summary>
        /// Starts at -1 and is copied into every status returned. The value -2 makes
        /// getStatusMetadataInfo throw with StatusIndex as the message.
        /// </summary>
        public static long porcentAutoDownload = -1;
        public static string StatusIndex = String.Empty;

        public static bool UpdateInProcess {
            get {
                return updateInProcess_field;
            }
        }

        #endregion

        #region Metodos
        /// <summary>
        /// Returns null when there is no match or when any exception is thrown.
        /// </summary>
        public static RecordFolioCFD GetFoliosCFDList_By_RFC_Serie_InRankFolio(string RFC, string Serie, int folio, int noApp, int anoApp)
        {
            try
            {
                RecordFolioCFD[] recordFolioCFDs = GetFoliosCFDList_By_RFC_Serie(RFC, Serie);
                if (recordFolioCFDs != null && recordFolioCFDs.Length > 0)
                {
                    // An exact match on approval number and year is accepted only when it is
                    // unique. For example, with ranges 1–100 under approvals 5/2010 and 7/2011,
                    // folio 50 with 7/2011 returns the second range.
                    var folioList = recordFolioCFDs.Where(p => (p.FolioInicial <= folio && p.FolioFinal >= folio && p.AnoAprobacion == anoApp && p.NoAprobacion == noApp));
                    if (folioList.Count() == 1) return folioList.First();
                    // Fallback ignores approval data and returns the first range containing the
                    // folio. This happens when there are no exact matches and also when there are
                    // two or more.
                    var folioFinal = recordFolioCFDs.Where(p => (p.FolioInicial <= folio && p.FolioFinal >= folio));
                    if (folioFinal.Count() >= 1) return folioFinal.First();
                }
            }
            catch { }
            return null;
        }

        public static RecordFolioCFD[] GetFoliosCFDList_By_RFC_Serie(string RFC, string Serie)
        {
            List<RecordFolioCFD> arrayValues = null;
            try
            {
                DigitalStorageClient client = new DigitalStorageClient();

                // For RFC "X" and series "A" the expression is "X*A", searched against record
                // payloads.
                string searchExpression = RFC + "*" + Serie;
                string[] docsSearch = client.SearchTextDocument(FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME, searchExpression, SearcherParamType.Payload);
                // The list exists only when there are hits, so an empty search returns null rather
                // than an empty array. An exception part-way through returns the records parsed so
                // far.
                if (docsSearch.Count() > 0) arrayValues = new List<RecordFolioCFD>();
                foreach (var itDoc in docsSearch)
                {
                    RecordFolioCFD recordFolioCFD = new RecordFolioCFD();

                    // A field missing from the record becomes null for strings and 0 for integers.
                    Dictionary<string, string> dictionaryValues = getValuesStringExpression(itDoc);
                    recordFolioCFD.RFC = tryGetStrValueDictionary(dictionaryValues, "RFC");
                    recordFolioCFD.Serie = tryGetStrValueDictionary(dictionaryValues, "Serie");
                    recordFolioCFD.AnoAprobacion = tryGetIntValueDictionary(dictionaryValues, "AnoAprobacion");
                    recordFolioCFD.NoAprobacion = tryGetIntValueDictionary(dictionaryValues, "NoAprobacion");
                    recordFolioCFD.FolioFinal = tryGetIntValueDictionary(dictionaryValues, "FolioFinal");
                    recordFolioCFD.FolioInicial = tryGetIntValueDictionary(dictionaryValues, "FolioInicial");
                    arrayValues.Add(recordFolioCFD);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Error al recuperar registro FoliosCFD , Excepcion {0}", e.Message);
            }
            if (arrayValues == null) return null;
            return arrayValues.ToArray();
        }

        /// <summary>
        /// Splits on backslash, pipe or "(" and pairs the pieces by position with the six template
        /// names. For example, "X|12345|2010|A|1|100" gives RFC=X, NoAprobacion=12345,
        /// AnoAprobacion=2010, Serie=A, FolioInicial=1 and FolioFinal=100. Extra pieces are ignored
        /// and missing ones leave later keys absent.
        /// </summary>
        private static Dictionary<string, string> getValuesStringExpression(string text)
        {
            string template = @"RFC|NoAprobacion|AnoAprobacion|Serie|FolioInicial|FolioFinal";
            string sepTemplate = @"\\|\||\(";
            string[] values = Regex.Split(text, sepTemplate);
            string[] keys = Regex.Split(template, sepTemplate);

            Dictionary<string, string> dictionaryValues = new Dictionary<string, string>();
            for (int i = 0; (i < values.Count() && i < keys.Count()); i++)
            {
                dictionaryValues[keys[i]] = values[i];
            }
            return dictionaryValues;
        }

        private static string tryGetStrValueDictionary(Dictionary<string, string> Dictionary, string Key)
        {
            if (Dictionary.ContainsKey(Key))
                return Dictionary[Key];
            else return null;
        }

        /// <summary>
        /// A missing key or unparsable text yields 0.
        /// </summary>
        private static int tryGetIntValueDictionary(Dictionary<string, string> Dictionary, string Key)
        {
            if (Dictionary.ContainsKey(Key))
            {
                int value = 0;
                int.TryParse(Dictionary[Key], out value);
                return value;
            }
            else return 0;
        }

        /// <summary>
        /// Any failure is logged to the console and swallowed; the finally block clears the update
        /// flag either way.
        /// </summary>
        public static void Update(string _fileToIndex)
        {
            try
            {
                updateInProcess_field = true;
                RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline;
                IEnumerable<string> lines = File.ReadLines(_fileToIndex);

                string[] lineas = File.ReadAllLines(_fileToIndex);
                string foliosContemplados = "";
                // Starts at the last line's index. An empty file gives -1, so the first read
                // throws and lands in the catch.
                int count = lines.Count() - 1;
                // The loop walks back from the last line, reading at most 20 lines, to find one
                // matching REGEXP_RECORD. If none match, the last line read is used anyway.
                int tryforfind = 20;
                Regex regex = new Regex(FoliosCFDList.REGEXP_RECORD, options);
                do
                {
                    if (tryforfind-- <= 0) break;
                    foliosContemplados = lineas[count--];
                } while (!regex.IsMatch(foliosContemplados));

                FileInfo FIndex = new FileInfo(_fileToIndex);
                DigitalStorageClient client = new DigitalStorageClient();
                List<IndexTag> metDat = null;
                client.IndexDocument(FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME, _fileToIndex);
                Console.WriteLine("Archivo {0} indexado ", _fileToIndex);
                try
                {
                    // A failure here leaves metDat null, so the status tag gets a fresh guid.
                    metDat = client.GetTagsIndex(FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME).ToList();
                }
                catch { }
                DateTime compresionFileTime = DateTime.Now;

                InformationList info = new InformationList();
                // With the example record above, this reads "Folios contemplados hasta el Año
                // aprobación  2010, No. de aprobación  12345".
                info.InfomationUpdate= "Folios contemplados hasta el " + Regex.Replace(foliosContemplados, REGEXP_RECORD, "Año aprobación  $3, No. de aprobación  $2").Replace("|","");
                info.StatusIndex = "Correcto";
                info.IndexName = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME;
                info.IndexAlias = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_ALIAS;
                info.DateLasRecord = compresionFileTime;
                info.TimeStamp = compresionFileTime;
                info.SizeFile = FIndex.Length;

                metDatList = new IndexTag();
                metDatList.type = TagType.Text;
                metDatList.text = Serializer.SerializeObject<InformationList>(info);
                // Replaced below by the guid of the last existing Text tag, so an index that
                // already has a status tag keeps its identifier.
                metDatList.guid = Guid.NewGuid().ToString();
                metDatList.index = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME;

                indexMetadata = new SaciReferences.DigitalStorageServices.IndexMetadata();
                indexMetadata.alias = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_ALIAS;
                // The metadata guid is the index name itself.
                indexMetadata.guid = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME;

                if (metDat != null)
                    foreach (var it in metDat)
                    {
                        if (it.type == TagType.Text)
                        {
                            metDatList.guid = it.guid;
                        }
                    }
                client.SetTagIndex(metDatList);
                client.SetMetadataIndex(indexMetadata);
                // Prints the chosen record and the index of the line that would be read next.
                Console.WriteLine(foliosContemplados + " " + count);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al indexar archivo {0} , Excepcion {1}", _fileToIndex, ex.Message);
            }
            finally
            {
                updateInProcess_field = false;
            }
        }

        public static InformationList getStatusMetadataInfo()
        {
            InformationList info = null;
                 
            // Reports a failed auto-download as an exception before anything else is checked.
            if (porcentAutoDownload == -2 ) throw new Exception(StatusIndex);
            if (UpdateInProcess)
            {
                info = new InformationList();
                info.IndexName = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME;
                info.IndexAlias = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_ALIAS;
                info.StatusIndex = "Actualizando";
            }
            else
            {
                List<IndexTag> metDat = null;
                // Storage is read only when nothing is cached. After Update, the tag just written
                // is already cached.
                if (metDatList == null)
                {
                    try
                    {
                        DigitalStorageClient client = new DigitalStorageClient();
                        metDat = client.GetTagsIndex(FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME).ToList();
                        indexMetadata = client.GetMetadataIndex(FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME);
                    }
                    catch { }
                }
                // When several Text tags exist, the last one wins.
                if (metDat != null)
                    foreach (var it in metDat)
                    {
                        if (it.type == TagType.Text)
                        {
                            metDatList = it;
                        }
                    }
                if (metDatList != null && metDatList.text != null)
                    info = Serializer.DeserializeObject<InformationList>(metDatList.text);
                else
                {
                    info = new InformationList();
                    info.IndexName = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_NAME;
                    info.IndexAlias = FoliosCFDList.FOLIOS_CFD_LIST_INDEX_ALIAS;
                    info.StatusIndex = "Posible daño en Indice";
                    // Caching an empty tag means later calls skip the storage read and keep
                    // reporting this damaged status until Update replaces the cache.
                    metDatList = new IndexTag();
                }
            }
            // Applied to every result, including the updating and damaged cases.
            info.PorcentAutoDownload = porcentAutoDownload;
            return info;
        }

        #endregion

    }//class
}//namespace CFDStamp.Implement
