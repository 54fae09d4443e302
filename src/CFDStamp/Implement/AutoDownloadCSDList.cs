/*
 * Supplies the IAutoDownloadFile settings for the CSD list, reading the FTP folder, credentials,
 * save path and on/off switch from the Fiscal/AppSettings configuration.
 * getFileInfoDownloadValidate reads the remote file's date and size from a directory listing, and
 * getFileInfoToValidate reads the local list's date and size from UpdateCSDList, so the caller can
 * compare the two. Progress, the update flag and the status index are forwarded to static members
 * of UpdateCSDList.
 */
using DSLCommon;
using SaciReferences.ConfigurationServices;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;

namespace CFDStamp.Implement {
    public class AutoDownloadCSDList : IAutoDownloadFile {
        /// <summary>
        /// Static, so one flag is shared by every instance of this class and read or written only
        /// through getDownloadInProcess and setDownloadInProcess.
        /// </summary>
        static bool DownloadInProcess = false;
        
        string IAutoDownloadFile.getNameFile() {
            return "CSD.txt";
        }
        DownloadType IAutoDownloadFile.getDownloadType() {
            return DownloadType.FTP ;
        }
        InformationConnection IAutoDownloadFile.getInformationConnection() {
            ConfigurationClient cc = new ConfigurationClient();            
            
            InformationConnection info = new InformationConnection();

            info.path = (string)cc.GetValue("Fiscal", "AppSettings", "FTPListSAT");
            // Plain concatenation, so the configured FTPListSAT value must already end with a
            // separator.
            info.fullPath = info.path+ ( ( IAutoDownloadFile ) this).getNameFile();

            info.userName = (string)cc.GetValue("Fiscal", "AppSettings", "FtpSATUserName");
            info.password = (string)cc.GetValue("Fiscal", "AppSettings", "FtpSATPassword");

            return info;
        }

        string IAutoDownloadFile.getPathToSave() {
            ConfigurationClient cc = new ConfigurationClient();
            return (string)cc.GetValue("Fiscal", "AppSettings", "FullPathCSDUpload");
        }

        FileInfoDownloadValidate IAutoDownloadFile.getFileInfoDownloadValidate(System.IO.StreamReader reader) {
            FileInfoDownloadValidate fileInfo = new FileInfoDownloadValidate();
            DateTime DateFile;
            long SizeFile;
            try {             
                // Every line is scanned, and each line containing CSD.txt overwrites fileInfo, so
                // the last such line wins. Any exception ends the scan and returns what was filled
                // so far; with no matching line the defaults are returned.
                while (reader.Peek() >= 0) {
                    string line = reader.ReadLine();

                    if (line.Contains(((IAutoDownloadFile)this).getNameFile())) {
                        // The first alternative keeps a date and time joined by exactly two spaces
                        // as one token, the second takes single non-space runs, and empty matches
                        // are dropped: "07-15-19  10:30AM 1234 CSD.txt" gives "07-15-19  10:30AM",
                        // "1234", "CSD.txt".
                        string[] item = (from m in Regex.Matches(line, "(\\S{1,}\\s{2}\\S{1,})|(\\S*)").Cast<Match>()
                                         where m.Groups[0].Value != ""
                                         select m.Groups[0].Value).ToArray();

                        try {
                            // A size that is not a number becomes 1 instead of failing the line.
                            SizeFile = long.Parse(item[1]);
                        }
                        catch {
                            SizeFile = 1;
                        }

                        string dateString = item[0];
                        dateString = dateString.Replace("AM", "a.m.");
                        dateString = dateString.Replace("PM", "p.m.");
                        try {
                            // tt is matched against CurrentCulture's designators, hence the AM/PM
                            // rewrite above; a date that still fails to parse falls back to
                            // DateTime.Now.
                            DateFile = DateTime.ParseExact(dateString, "MM-dd-yy  hh:mmtt", CultureInfo.CurrentCulture);
                        }
                        catch {
                            DateFile = DateTime.Now;
                        }

                        fileInfo.SizeFile = SizeFile;
                        fileInfo.DateFile = DateFile;
                    }
                }                

            }
            catch { }

            return fileInfo;
        }
        FileInfoDownloadValidate IAutoDownloadFile.getFileInfoToValidate() {
            FileInfoDownloadValidate fileInfo = new FileInfoDownloadValidate();
            try{
                InformationList list = UpdateCSDList.getStatusMetadataInfo();
                fileInfo.DateFile = list.TimeStamp;
                fileInfo.SizeFile = list.SizeFile;
            }
            catch{ }            

            return fileInfo;
        }
        bool IAutoDownloadFile.isAutomaticDownload(){
            ConfigurationClient cc = new ConfigurationClient();
            string AutoDownloadCSDLists;
            try {
                AutoDownloadCSDLists = (string)cc.GetValue("Fiscal", "AppSettings", "AutoDownloadCSDLists");
                 // A missing key, or any text other than true/false (any case), turns automatic
                 // download off.
                 return bool.Parse(AutoDownloadCSDLists);
            }
            catch { return false; }

        }

        void IAutoDownloadFile.updateDownload(long porcent) {
            UpdateCSDList.porcentAutoDownload = porcent;
        }

        bool IAutoDownloadFile.isUpdateProgress() {
            return UpdateCSDList.UpdateInProcess;
        }

        public bool getDownloadInProcess() {
            return DownloadInProcess;
        }

        public void setDownloadInProcess(bool aValue) {
            DownloadInProcess = aValue;
        }

        public String getStatusIndex() {
            return UpdateCSDList.StatusIndex;
        }

        public void setStatusIndex(string aValue) {
            UpdateCSDList.StatusIndex = aValue;
        }
    }
}
