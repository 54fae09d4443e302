/*
 * Starts file watchers on the configured CSD and FoliosCFD upload paths; when a watched file
 * finishes changing, UpdateCSDList.Update or FoliosCFDList.Update runs with that path.
 */
using System;
using static CFDStamp.Implement.AutoDownloadFile;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement {
    public class Watchers {
        public void Init() {

            ConfigurationClient cc = new ConfigurationClient();
            string pathFile = (string)cc.GetValue("Fiscal", "AppSettings", "FullPathCSDUpload");
            
            // FullPathCSDUpload is the same key AutoDownloadCSDList returns as its save path.
            WatcherFileUpdate watcherCatalog = new WatcherFileUpdate(pathFile, () => { UpdateCSDList.Update(pathFile); });
            watcherCatalog.start();

            string pathFileFolios = (string)cc.GetValue("Fiscal", "AppSettings", "FullPathFoliosCFDUpload");

            WatcherFileUpdate watcherCatalogFolios = new WatcherFileUpdate(pathFileFolios, () => { FoliosCFDList.Update(pathFileFolios); });
            watcherCatalogFolios.start();

            Console.WriteLine("Watchers Iniciados.");
        }
    }
}
