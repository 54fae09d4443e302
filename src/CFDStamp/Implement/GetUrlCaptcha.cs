using SaciConfig;
using System;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace CFDStamp.Implement
{
  /// <summary>
  /// Downloads an HTML page and extracts the image source of its captcha.
  /// </summary>
  public class GetUrlCaptcha
  {
    /// <summary>
    /// Dirección URI para obtener el contenido de un archivo
    /// </summary>
    private string _URI;

    /// <summary>
    /// Configuración de proxy para el sistema
    /// </summary>
    protected ConnectionSettings _proxy;

    /// <summary>
    /// Constructor por default
    /// </summary>
    public GetUrlCaptcha()
    {
      _URI = string.Empty;
    }

    /// <summary>
    /// Constructor que recibe como parámetro la URI para definir la fuente hacia donde descargará el contenido
    /// </summary>
    /// <param name="URIRequest">Dirección URL que se desea descargar su contenido</param>
    public GetUrlCaptcha(string URIRequest)
    {
      _URI = URIRequest;
    }

    /// <summary>
    /// Método que regresa el contenido de la imagen del captcha encontrada en la URI indicada
    /// </summary>
    /// <returns>Contenido en base64 de la imagen del captcha</returns>
    public string GetURLCaptchaContent()
    {
      string urlCaptcha = string.Empty;
      string request = this._URI;
      // The proxy settings are read again on every call.
      this._proxy = ProxyConfiguration.GetProxyConfiguration();

      try
      {
        //Creamos la petición a la URI que descargará el archivo
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(request);

        //Si se cuenta con información de proxy para accesar a internet
        if (_proxy != null)
        {
          //Obtendrá el servidor, puerto , usuario y contraseña del proxy configurado
          WebProxy proxy = new WebProxy(_proxy.Server, Convert.ToInt32(_proxy.Port));
          // The port goes through Convert.ToInt32. A non-numeric port throws, and the method then
          // returns empty.
          proxy.Credentials = new NetworkCredential(_proxy.User, _proxy.Password);
          webRequest.Proxy = proxy;
        }

        webRequest.Method = "GET";
        HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
        using (StreamReader _representation = new StreamReader(response.GetResponseStream()))
        {
          string captcha = _representation.ReadToEnd();
          // Only the src of the first img tag is taken, with the PNG data URI prefix stripped. A
          // page without an img tag gives an empty string.
          urlCaptcha = Regex.Match(captcha, "<img.*?src=[\"'](.+?)[\"'].*?>", RegexOptions.IgnoreCase).Groups[1].Value.Replace("data:image/png;base64,", "");
          _representation.Close();
        }
      }
      catch(Exception)
      {

      }

      // The result is empty whenever the request or the read fails, because every exception is
      // swallowed.
      return urlCaptcha;
    }
  }
}
