/*
 * Registers the CSD and FoliosCFD downloaders, both compared by size, in a static dictionary keyed
 * by name.
 */
using System;
using System.Collections.Generic;

namespace CFDStamp.Implement {

    public class Autodownload
    {
        public static Dictionary<String , AutoDownloadFile> autoDownloadProc = new Dictionary<String, AutoDownloadFile>();

        /// <summary>
        /// Dictionary.Add with fixed keys means a second call throws ArgumentException.
        /// </summary>
        public void Init() {
            AutoDownloadFile adfCSD = new AutoDownloadFile(new AutoDownloadCSDList(), AutoDownloadFile.EvaluateDownloadBy.Size_Greater_Than);
            autoDownloadProc.Add("CSD", adfCSD);

            AutoDownloadFile adfFCFD = new AutoDownloadFile(new AutoDownloadFoliosCFDList(), AutoDownloadFile.EvaluateDownloadBy.Size_Greater_Than);
            autoDownloadProc.Add("FoliosCFD", adfFCFD);


            Console.WriteLine("Autodownloads Iniciados.");
        }
    }
}
