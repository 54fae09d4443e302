/*
 * Describes the FoliosCFD.txt list to a generic auto-download process through the
 * IAutoDownloadFile interface. Connection data and the save path come from the Fiscal AppSettings
 * configuration. The remote date and size are parsed from an FTP directory listing, and the local
 * date and size come from FoliosCFDList metadata. Progress, update state and status index live in
 * static members of FoliosCFDList, and the in-process flag is a static field, so every instance
 * shares that state.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SaciReferences.ConfigurationServices;
using System.Globalization;

namespace CFDStamp.Implement
{
  public class AutoDownloadFoliosCFDList: IAutoDownloadFile
  {
    /// <summary>
    /// Static, so the flag is shared by every instance for the life of the process; it is read and
    /// written without locking.
    /// </summary>
    private static Boolean DownloadInProcess;

    String IAutoDownloadFile.getNameFile()
    {
      return "FoliosCFD.txt";
    }


    DownloadType IAutoDownloadFile.getDownloadType()
    {
      return DownloadType.FTP;
    }

    InformationConnection IAutoDownloadFile.getInformationConnection()
    {
      ConfigurationClient config = new ConfigurationClient();

      InformationConnection informationConnection = new InformationConnection { 
        path = (String)config.GetValue("Fiscal", "AppSettings", "FTPListSAT"), 
      };
      // The file name is appended directly, so the configured FTPListSAT path must already end
      // with a separator.
      informationConnection.fullPath = informationConnection.path + ((IAutoDownloadFile)this).getNameFile();

      informationConnection.userName = (String)config.GetValue("Fiscal", "AppSettings", "FtpSATUserName");
      informationConnection.password = (String)config.GetValue("Fiscal", "AppSettings", "FtpSATPassword");
      return informationConnection;
    }

    string IAutoDownloadFile.getPathToSave()
    {
      ConfigurationClient config = new ConfigurationClient();
      return (String)config.GetValue("Fiscal", "AppSettings", "FullPathFoliosCFDUpload");
    }

    FileInfoDownloadValidate IAutoDownloadFile.getFileInfoDownloadValidate(System.IO.StreamReader reader)
    {
      FileInfoDownloadValidate fileInfoDownloadValidate = new FileInfoDownloadValidate();

      try
      {
        // Un renglon en el html reprensenta algún folder o archivo de la lista:        
        while (reader.Peek() >= 0)
        {
          // Each line containing the file name overwrites the earlier result, so the last matching
          // line wins. An exception outside the inner try blocks, such as a line with no tokens,
          // ends the loop and keeps whatever was already set.
          String line = reader.ReadLine();

          // Si la linea tiene el nombre del archivo, lo buscamos y obtenemos todos sus datos:
          if (line.Contains(((IAutoDownloadFile)this).getNameFile()) == true)
          {
            // Obtenemos la fecha y hora de la modificación y tambien el tamaño de la línea:
            String[] data =
                (from Match m in Regex.Matches(line, @"(\S{1,}\s{2}\S{1,})|(\S*)")
                 where m.Groups[0].Value != ""
                 select m.Groups[0].Value).ToArray();

            // Obtenemos el tamaño del archivo:
            try
            {
              // The regex's first alternative keeps two tokens separated by exactly two whitespace
              // characters as one token. For "07-10-15  09:49PM   12345 FoliosCFD.txt", data[0] is
              // the date and time and data[1] is 12345, and empty matches are dropped. A
              // non-numeric second token gives size 1.
              fileInfoDownloadValidate.SizeFile = long.Parse(data[1]);
            }
            catch
            {
              fileInfoDownloadValidate.SizeFile = 1;
            }

            // Obtenemos la fecha y hora de documento en la página:
            // Ejemplo formato (FTP):  07-10-15  09:49PM
            String temp = data[0];
            // ParseExact's tt uses the current culture's AM/PM designators, so the parse succeeds
            // only where those are a.m. and p.m. Otherwise the date falls back to the current
            // time.
            temp = temp.Replace("AM", "a.m.");
            temp = temp.Replace("PM", "p.m.");
            try
            {
              fileInfoDownloadValidate.DateFile = DateTime.ParseExact(temp, "MM-dd-yy  hh:mmtt", CultureInfo.CurrentCulture);
            }
            catch
            {
              fileInfoDownloadValidate.DateFile = DateTime.Now;
            }
          }
        }
      }
      catch
      {
      }

      return fileInfoDownloadValidate;
    }

    FileInfoDownloadValidate IAutoDownloadFile.getFileInfoToValidate()
    {
      FileInfoDownloadValidate fileInfoDownloadValidate = new FileInfoDownloadValidate();

      try
      {
        // Any failure while reading the metadata returns a FileInfoDownloadValidate with its
        // default values.
        InformationList foliosCfdList = FoliosCFDList.getStatusMetadataInfo();

        // Información del archivo en el repositorio:
        fileInfoDownloadValidate.DateFile = foliosCfdList.TimeStamp;
        fileInfoDownloadValidate.SizeFile = foliosCfdList.SizeFile;
      }
      catch
      {
      }

      return fileInfoDownloadValidate;
    }

    bool IAutoDownloadFile.isAutomaticDownload()
    {
      ConfigurationClient config = new ConfigurationClient();
      try
      {
        // bool.Parse accepts only true or false, in any case. A missing or different value throws
        // and ends as false.
        return bool.Parse((String)config.GetValue("Fiscal", "AppSettings", "AutoDownloadFoliosCFDLists"));
      }
      catch
      {
      }

      return false;
    }

    void IAutoDownloadFile.updateDownload(long porcent)
    {
      FoliosCFDList.porcentAutoDownload = porcent;
    }

    bool IAutoDownloadFile.isUpdateProgress()
    {
      return FoliosCFDList.UpdateInProcess;
    }

    public bool getDownloadInProcess()
    {
      return DownloadInProcess;
    }

    public void setDownloadInProcess(bool aValue)
    {
      DownloadInProcess = aValue;
    }

    public string getStatusIndex()
    {
      return FoliosCFDList.StatusIndex;
    }

    public void setStatusIndex(string aValue)
    {
      FoliosCFDList.StatusIndex = aValue;
    }
  }
}
