/*
 * An attribute whose constructor starts two threads, running Watchers.Init and Autodownload.Init,
 * each time an instance is created.
 */
using System;
using static CFDStamp.Implement.AutoDownloadFile;
using System.Threading;

namespace CFDStamp.Implement {
    [AttributeUsage (AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Interface, AllowMultiple=true)]
    class WatcherFile : Attribute {
        public WatcherFile() {
            Init();
            
        }
        internal void Init() {
            Thread workerThreadWatcher = new Thread(new Watchers().Init);
            workerThreadWatcher.Start();
            // Autodownload.Init adds fixed keys to a static dictionary, so a second instance makes
            // this thread throw.
            Thread workerThreadAutoDownload = new Thread(new Autodownload().Init);
            workerThreadAutoDownload.Start();
        }        
    }
}
