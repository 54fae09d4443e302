/*
 * Downloads a file over HTTPS and returns it as text. The requested name is passed through
 * CipUtility.encode with .txt appended, and the response bytes go through CipUtility.decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SaciReferences.ConfigurationServices;
using System.IO;
using System.Net;

namespace CFDStamp.Implement {
  internal class GetRepositoryInformation {

    private ConfigurationClient config;

    public GetRepositoryInformation() {
      config = new ConfigurationClient();
    }

    public String getFileContentByHttps(String name, String path = "") {
      String content = string.Empty;
      String extension = Path.GetExtension(name).ToLower();

      String nameOk = string.Empty;
      try {
        DSLCommon.Utilities.CipUtility cyp = new DSLCommon.Utilities.CipUtility();
        nameOk = cyp.encode(name) + ".txt";
        Stream str;
        if (path == "") {
          String url = (String)config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");
          url = url.Substring(8, url.IndexOf(".mx") - 4);

          url = "https://dw1." + url + "Descargas/";
          nameOk = url + nameOk;
        }
        else {
          // An explicit path bypasses the configured URL and is joined to the encoded name with a
          // slash.
          nameOk = path + "/" + nameOk;
        }

        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(nameOk);
        request.ContentType = "multipart/form-data;";
        request.Method = "GET";
        request.KeepAlive = true;
        request.ContentLength = 0;
        request.Credentials = CredentialCache.DefaultCredentials;
        request.Timeout = 10 * 60 * 1000;

        using (str = request.GetResponse().GetResponseStream())

        using (var ms = new MemoryStream()) {
          str.CopyTo(ms);
          byte[] val = ms.ToArray();
          val = cyp.decode(val);

          if (extension == ".txt") {
            content = System.Text.Encoding.UTF8.GetString(val);
            content = content.Replace("\0", "");
          }
        }
      }
      catch (Exception) {
      }

      // Any failure in configuration, request or decoding returns the empty string, and so does a
      // name whose extension is not .txt.
      return content;
    }
  }
}
