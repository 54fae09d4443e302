/*
 * Exposes the file extensions accepted for upload, ".xml" and ".cbb", as a static list on the
 * partial FileUploadProvider class.
 */
using CFDStamp.Implement;
using System.Collections.Generic;
using DigitalStorage.Documents;
using System.Collections;
using DSLCommon;
using System.Xml.Serialization;
using DigitalStorage;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ptsLogging = Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.ServiceModel;
using PSRDD.Client;
using SaciReferences.DigitalStorageServices;

namespace CFDStamp.Implement
{
    public partial class FileUploadProvider
    {
        /// <summary>
        /// Builds a new list on every read, so a caller that changes the returned list does not
        /// affect later readers.
        /// </summary>
        public static IEnumerable<string> ValidFiles {
            get { return new List<string>() { ".xml", ".cbb" }; }
        }//ValidFiles

        
    }//FileUploadProvider
}//CFDStamp.Implement
