namespace CFDStamp.Implement
{
    /// <summary>
    /// Forma de descarga de una lista del SAT.
    /// </summary>
    public enum DownloadType
    {
        FTP
    }

    /// <summary>
    /// Lista del SAT que se descarga y se indexa automáticamente.
    /// </summary>
    public interface IAutoDownloadFile
    {
        string getNameFile();
        DownloadType getDownloadType();
        InformationConnection getInformationConnection();
        string getPathToSave();
        FileInfoDownloadValidate getFileInfoDownloadValidate(System.IO.StreamReader reader);
        FileInfoDownloadValidate getFileInfoToValidate();
        bool isAutomaticDownload();
        void updateDownload(long percent);
        bool isUpdateProgress();
        bool getDownloadInProcess();
        void setDownloadInProcess(bool value);
        void setStatusIndex(string value);
    }

    public partial class AutoDownloadFile
    {
        /// <summary>
        /// Criterio para descargar el archivo remoto: siempre, o cuando es más reciente y/o más grande que el indexado.
        /// </summary>
        [System.Flags]
        public enum EvaluateDownloadBy
        {
            ALWAYS = 0,
            Date_Greater_Than = 1,
            Size_Greater_Than = 2
        }
    }
}
