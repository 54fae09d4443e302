using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SaciReferences.DigitalStorageServices;

namespace CFDStamp.Implement
{
	/// <summary>
	/// Clase que indexa el padrón de certificados (CSD) en el ADD y mantiene la información
	/// del estatus de su índice.
	/// </summary>
	public static class UpdateCSDList
	{
		/// <summary>
		/// Expresion regular para segmentar el listado de registros del padron
		/// </summary>
		public const string REGEXP_RECORD = @"(.*\|)(\d{4}-\d{2}-\d{2}.\d{2}:\d{2}:\d{2}\|)(.*\|){2}(.)";
        public const string CSD_LIST_INDEX_NAME = "CSD";
        public const string CSD_LIST_INDEX_ALIAS = "Certificados";
        /// <summary>
        /// True from the start of Update until its finally block. While it is set,
        /// getStatusMetadataInfo answers "Actualizando" instead of reading the index.
        /// </summary>
        static bool updateInProcess_field = false;
        static IndexTag metDatList = null;
        static IndexMetadata indexMetadata = null;

        /// <summary>
        /// Indica la situación de la actualización del indice
        /// </summary>
        public static bool UpdateInProcess
        {
            get { return updateInProcess_field; }
        }

        /// <summary>
        /// Porcentaje de autodescarga
        /// </summary>
        public static Int64 porcentAutoDownload = -1;

        /// <summary>
        /// Used as the exception message when porcentAutoDownload is -2.
        /// </summary>
        public static string StatusIndex = string.Empty;

        /// <summary>
        /// Indexa el archivo del padrón en el ADD y actualiza la información de su índice
        /// </summary>
        /// <param name="_fileToIndex">Archivo para indexar en ADD</param>
        public static void Update(string _fileToIndex)
        {
            try
            {
                updateInProcess_field = true;
                RegexOptions opRegexp = System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | RegexOptions.Compiled | RegexOptions.Singleline;
                //Obtenemos el número de registros que tiene el archivo

                //Utilizamos el método de contado de líneas de file, como mas óptimo para archivo de texto
                var lines = System.IO.File.ReadLines(_fileToIndex);
                //Obtenemos un arreglo de líneas del archivo, ya que el método anterior se lee de manera lazy
                //y no podemos obtener el último registro para actualizar los últimos registros actualizados
                var allLines = System.IO.File.ReadAllLines(_fileToIndex);

                //Registro
                string record = "";
                //Total de líneas (bajamos el número de líneas porque está indexado desde cero al igual que el arreglo)
                int lineCount = lines.Count() - 1;

                //Se coloca un contador para evitar recorrer el arreglo de manera innecesaria
                //Buscamos desde el final del archivo el último registro válido del padrón
                var i = 20;
                //Creamos la instancia de regexp para utilizarla dentro de los while
                var segment = new Regex(REGEXP_RECORD, opRegexp);
                // Scans back from the last line, checking at most 20 lines for one matching
                // REGEXP_RECORD. If none matches, record holds the last line checked. The
                // post-decrement leaves lineCount one below the matched index: with 100 lines and
                // a matching last line, record is allLines[99] and lineCount is 98. An empty file,
                // or a file under 20 lines with no match, drives the index negative, and the catch
                // below reports it.
                while (i-- > 0 && !segment.IsMatch((record = allLines[lineCount--])))
                {
                }

                System.IO.FileInfo infoFile = new System.IO.FileInfo(_fileToIndex);
                //Actualizamos el índice
                DigitalStorageClient client = new DigitalStorageClient();
                //Se intenta obtener los metadatos anteriores
                List<IndexTag> lstMetInfo = null;
                // Indexing happens first. A failure to read the old tags afterwards is ignored and
                // leaves lstMetInfo null, so the new tag guid is kept.
                client.IndexDocument(CSD_LIST_INDEX_NAME, _fileToIndex);
                Console.WriteLine("Archivo {0} indexado ", _fileToIndex);
                try
                {
                    lstMetInfo = client.GetTagsIndex(CSD_LIST_INDEX_NAME).ToList();
                }
                catch
                {
                }
                //Se arma el objeto que maneja el estatus del indice
                InformationList info = new InformationList();
                // Replacing the match with group 2 keeps only the date-time field (yyyy-MM-dd, any
                // single separator, HH:mm:ss, then a pipe) plus any text outside the match, and
                // the pipe is then stripped. A record that did not match passes through with only
                // its pipes removed.
                info.InfomationUpdate = "Certificados contemplados hasta la fecha de: " + Regex.Replace(record, REGEXP_RECORD, @"$2")
                        .Replace("|", "");
                DateTime cDate = DateTime.Now;
                // TryParse always overwrites cDate, so an unparsable date stores
                // DateTime.MinValue, not the current time.
                DateTime.TryParse(Regex.Replace(record, REGEXP_RECORD, @"$2")
                        .Replace("|", ""),
                    out cDate);
                info.DateLasRecord = cDate;
                info.StatusIndex = "Correcto";
                info.IndexName = CSD_LIST_INDEX_NAME;
                info.IndexAlias = CSD_LIST_INDEX_ALIAS;
                info.TimeStamp = DateTime.Now;
               
                info.SizeFile = infoFile.Length;
                //Se prepara la etiquieta que será guardada
                metDatList = new IndexTag();
                metDatList.type = TagType.Object;
                metDatList.text =DSLCommon.Serializer.SerializeObject<InformationList>(info);
                metDatList.index = CSD_LIST_INDEX_NAME;
                metDatList.guid = Guid.NewGuid().ToString();

                indexMetadata = new IndexMetadata();
                indexMetadata.alias = CSD_LIST_INDEX_ALIAS;
                indexMetadata.guid = CSD_LIST_INDEX_NAME;

                // Reusing the guid of the last Object tag keeps the stored status under the same
                // guid across updates.
                if (lstMetInfo != null)
                {
                    foreach (var _met in lstMetInfo)
                    {
                        if (_met.type == TagType.Object)
                            metDatList.guid = _met.guid;
                    }
                }
                client.SetTagIndex(metDatList);
                client.SetMetadataIndex(indexMetadata);
                Console.WriteLine(record + " " + lineCount);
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
            InformationList infoResult = null;
            // -2 takes priority over every other state and surfaces StatusIndex as the error.
            if(porcentAutoDownload == -2)
            {
                throw new Exception(StatusIndex);
            }

            if (UpdateInProcess)
            {
                infoResult = new InformationList();
                infoResult.IndexName = CSD_LIST_INDEX_NAME;
                infoResult.IndexAlias = CSD_LIST_INDEX_ALIAS;
                infoResult.StatusIndex = "Actualizando";
            }
            else
            {
                List<IndexTag> lstMetInfo = null;
                // metDatList caches the status tag from the last Update or query, so storage is
                // read only while it is null. Read errors are ignored.
                if (metDatList == null)
                {
                    try
                    {
                        DigitalStorageClient client = new DigitalStorageClient();
                        lstMetInfo = client.GetTagsIndex(CSD_LIST_INDEX_NAME).ToList();
                        indexMetadata = client.GetMetadataIndex(CSD_LIST_INDEX_NAME);
                    }
                    catch
                    {
                    }
                }
                if (lstMetInfo != null)
                {
                    foreach (var _met in lstMetInfo)
                    {
                        if (_met.type == TagType.Object)
                            metDatList = _met;
                    }
                }
                if (metDatList != null && metDatList.text != null)
                {
                     infoResult = DSLCommon.Serializer.DeserializeObject<InformationList>(metDatList.text);
                }
                else
                {
                    infoResult = new InformationList
                    {
                        IndexName = CSD_LIST_INDEX_NAME,
                        IndexAlias = CSD_LIST_INDEX_ALIAS,
                        StatusIndex = "Posible daño en Indice"
                    };
                    // An empty tag stops later calls from querying storage again. They keep
                    // returning "Posible daño en Indice" until Update stores a new tag.
                    metDatList = new IndexTag();
                }
            }
            infoResult.PorcentAutoDownload = porcentAutoDownload;
            return infoResult;
        }
    }
}
