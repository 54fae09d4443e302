/*
 * Watches one file path and calls an Action once a size change or creation has finished, meaning
 * the file can be opened exclusively. The handler pauses the watcher, polls each second until the
 * file is free or gone, restarts the watcher, then calls the target.
 */
using System;
using System.IO;
using static CFDStamp.Implement.AutoDownloadFile;
using System.Threading;

namespace CFDStamp.Implement {
    class WatcherFileUpdate {
        FileSystemWatcher watcher;
        string fullPathUpload;
        Action target;

        public WatcherFileUpdate(string aFullPathUpload, Action _target ) {
            target = _target;
            fullPathUpload = aFullPathUpload;
            try {
                // A bad path is only logged, leaving watcher null so start and stop do nothing.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPathUpload), Path.GetFileName(fullPathUpload));
                // Only size changes raise Changed; Created is handled too, so a new file also
                // triggers the target.
                watcher.NotifyFilter = NotifyFilters.Size;
                watcher.Changed += OnChanged;
                watcher.Created += OnChanged; 
            }catch (Exception e ){
                Console.WriteLine("Error al crear el listener para {0} , Excepcion {1}", fullPathUpload, e.Message);
            }
        }
        public void start() {
            if (watcher != null) {
                watcher.EnableRaisingEvents = true;
            }
        }
        public void stop() {
            if (watcher != null) {
                watcher.EnableRaisingEvents = false;
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e) {
            // Paused so writes during the wait raise no further events.
            stop();
            System.IO.FileInfo file  = null;
            bool IsFileInUse = true;
            try {
                file = new System.IO.FileInfo(e.FullPath);                
                if (System.IO.File.Exists(e.FullPath) && file != null) {
                    int sleepTime = 1000;
                    // If the file disappears, IsFileInUse stays true and the target is skipped.
                    while (IsFileInUse && System.IO.File.Exists(e.FullPath)) {
                        IsFileInUse = WatcherFileUpdate.IsFileInUse(file);
                        Thread.Sleep(sleepTime);
                    }
                    
                }
            }
            catch (Exception err) {
                Console.WriteLine("Error al verificar el estado del archivo {0} , Excepcion {1}", e.FullPath, err.Message);
            }
            start();
            Console.WriteLine("Evento {0} , en uso {1}, tamaño {2}", e.ChangeType , IsFileInUse , (file != null && file.Exists) ? file.Length : 0);
            if (!IsFileInUse ){
                target();
            }
        }

        /// <summary>
        /// FileShare.None fails with IOException while any other handle is open, reported as in
        /// use; other exceptions reach OnChanged's catch.
        /// </summary>
        private static bool IsFileInUse(System.IO.FileInfo file) {
            System.IO.FileStream stream = null;
            try {
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            }
            catch (System.IO.IOException) {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
