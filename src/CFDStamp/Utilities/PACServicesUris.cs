/*
 * Builds the PAC service URL for a document type and keeps per-key queue progress in a shared
 * cache. PACServicesURIS joins the subdomain attribute from PACServices.config, a base URL from
 * the configuration service, and the resource attribute. It returns an empty string when that file
 * failed to load. ProgressProvider stores each QueueProgress as a serialized string in one static
 * Enterprise Library cache under a 10-minute absolute expiration. Its update methods read the
 * stored value, change it and write it back through SetValue.
 */
using System;
using System.IO;
using DSLCommon;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Utilities
{
    public class PACServicesURIS
    {
        ConfigurationClient configManager = new ConfigurationClient();
        /// <summary>
        /// The file is read once per instance, when the instance is constructed. Load failures are
        /// recorded in LoadError instead of being thrown.
        /// </summary>
        XMLDictionaryManager dicMan = new XMLDictionaryManager("PACServices.config");

        public string getURL(string documentType)
        {
            // LoadError keeps its initial empty string only when the file loaded without one of
            // the caught exceptions.
            if (dicMan.LoadError == "")
            {
                String URIPrincipal = "";
                String subdomain    = "";
                String resource = "";

                URIPrincipal = (string)configManager.GetValue("Fiscal","AppSettings","URLPACService");
                // A missing node or attribute yields null, which string concatenation treats as
                // empty.
                subdomain = dicMan.getXmlAttributeValue(documentType, "subdomain");
                resource = dicMan.getXmlAttributeValue(documentType, "resource");

                // The three parts are joined with no separator added, so any dot or slash must
                // already be part of the stored values. The result is also written to
                // CAC_PACURL_Returned.txt when the debug folder exists.
                m_Debug("PACURL_Returned", subdomain + URIPrincipal + resource);
                
                return subdomain + URIPrincipal + resource;
            }
            else
                return "";
        }

        /// <summary>
        /// Writes only if a \cac\ directory exists on the current drive. The message is split on
        /// '⌂' into lines, the file is overwritten each time, and every exception is swallowed so
        /// debugging never breaks the caller.
        /// </summary>
        public void m_Debug(string output_filename, string message)
        {
            try
            {
                if (Directory.Exists("\\cac\\"))
                {
                    String[] arrMessageOut = message.Split('⌂');

                    File.WriteAllLines("\\cac\\CAC_" + output_filename + ".txt", arrMessageOut);
                }
            }
            catch (Exception) { }
        }
    }

    public class ProgressProvider
    {
        /// <summary>
        /// One cache manager, named "CacheManager" in configuration, is shared by every caller in
        /// the process. It is also the object locked in SetValue and GetValue.
        /// </summary>
        public static Microsoft.Practices.EnterpriseLibrary.Caching.ICacheManager cache = Microsoft.Practices.EnterpriseLibrary.Caching.CacheFactory.GetCacheManager("CacheManager");
        
        /// <summary>
        /// Stores value serialized as a string and gives it a fresh 10-minute absolute expiration
        /// on every write.
        /// </summary>
        public static void SetValue(string key, CFDStamp.Utilities.QueueProgress value)
        {
            try
            {
                if (GetValue(key) == null)
                {
                    var expirations = new Microsoft.Practices.EnterpriseLibrary.Caching.Expirations.AbsoluteTime(new TimeSpan(0, 10, 0));
                    var valueSerialized = DSLCommon.Serializer.SerializeObject(value);
                    cache.Add(key, valueSerialized, Microsoft.Practices.EnterpriseLibrary.Caching.CacheItemPriority.Normal, null, expirations);
                }
                else
                {
                    var expirations = new Microsoft.Practices.EnterpriseLibrary.Caching.Expirations.AbsoluteTime(new TimeSpan(0, 10, 0));
                    var valueSerialized = DSLCommon.Serializer.SerializeObject(value);
                    // Remove and Add run under the same lock that GetValue takes, so a reader
                    // holding the lock never sees the key missing between the two calls.
                    lock (cache)
                    {
                        cache.Remove(key);
                        cache.Add(key, valueSerialized, Microsoft.Practices.EnterpriseLibrary.Caching.CacheItemPriority.Normal, null, expirations);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null when the key was never stored, has expired, or holds an empty string.
        /// </summary>
        public static QueueProgress GetValue(string key)
        {
            QueueProgress ret = null;
            try
            {
                string dataserialized = string.Empty;
                lock (cache)
                {
                    dataserialized = (string)cache.GetData(key);
                }

                if (!string.IsNullOrEmpty(dataserialized))
                {
                    ret = Serializer.DeserializeObject<QueueProgress>(dataserialized);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Only builds the starting record (one request, 0 percent, Working); it does not store it,
        /// so callers must pass it to SetValue.
        /// </summary>
        public static QueueProgress GetInitializedQueProgress(string key)
        {
            return new QueueProgress() { NumberOfRequests = 1, Percentage = 0, Status = StatusQueue.Working, Message = "", GuidQueue =  key};
        }

        /// <summary>
        /// Read-modify-write of the stored record. NumberOfRequests is reset to 0 only when the
        /// percentage changes: stored 40 and new 40 keeps the count, while new 50 sets it to 0. A
        /// missing or expired key creates a new record with a count of 1.
        /// </summary>
        public static void UpdateStatus(string key, StatusQueue status, string message, int percentage)
        {
            var qProgress = GetValue(key);
            if (qProgress != null)
            {
                qProgress.Status = status;
                qProgress.Message = message;
                if (qProgress.Percentage != percentage)
                {
                    qProgress.NumberOfRequests = 0;
                }
                qProgress.Percentage = percentage;
                SetValue(key, qProgress);
            }
            else
            {
                qProgress = new QueueProgress();
                qProgress.NumberOfRequests = 1;
                qProgress.Percentage = percentage;
                qProgress.Status = status;
                qProgress.Message = message;
                qProgress.GuidQueue = key;
                SetValue(key, qProgress);
            }
                

        }

        /// <summary>
        /// Does nothing when the key is absent or expired, unlike UpdateStatus, which recreates the
        /// record.
        /// </summary>
        public static void UpdateNumberOfRequests(string key, int numberOfRequests)
        {
            var qProgress = GetValue(key);
            if (qProgress != null)
            {
                qProgress.NumberOfRequests = numberOfRequests;
                SetValue(key, qProgress);
            }
           
        }

        
    }
    
    /// <summary>
    /// All five properties are data members, so every one of them survives the
    /// serialize/deserialize round trip through the cache.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class QueueProgress
    {
        [System.Runtime.Serialization.DataMember]
        public int Percentage { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string GuidQueue { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Message { get; set; }

        [System.Runtime.Serialization.DataMember]
        public StatusQueue Status { get; set; }

        [System.Runtime.Serialization.DataMember]
        public int NumberOfRequests { get; set; }
    }

    public class QueueConstants
    {
        public const int MAX_REQUESTS = 200;
    }
}
