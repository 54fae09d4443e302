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
using CFDStamp.Transforms;
using DSLCommon.CFDv3;
using DSLCommon.CFDv4;
using System.Xml.Schema;
using System.ServiceModel;
using DSLCommon.CFDv33;
using PSRDD.Client;
using CFDStamp.Model;
using CFDStamp.Implement.Updater.Interface;
using PSRDD.Client.Download;
using CFDStamp.Implement.Updater;
using PSRDD.Client.Download.Model;
using SaciReferences.DigitalStorageServices;

namespace CFDStamp.Implement
{
    public partial class FileUploadProvider
    {
        public static IEnumerable<string> ValidFiles {
            get { return new List<string>() { ".xml", ".cbb" }; }
        }//ValidFiles

        
    }//FileUploadProvider
}//CFDStamp.Implement
