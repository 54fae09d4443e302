/*
 * Calls REST services in two ways. The uri constructors build one HttpWebRequest, kept in the
 * public field request, and a proxy can be attached to it. ConsumeServiceJson sends that request
 * with a JSON body and stores the reply, which DeserializeJson then reads, so the two must be
 * called in that order. MakeRequest instead builds a new request from the properties on every call
 * and returns the reply text.
 */
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SaciConfig;

namespace DSLCommon
{
    public enum RestMethod { GET, POST, PUT, DELETE }

    /// <summary>
    /// Cliente de los servicios REST (JSON) del PAC.
    /// </summary>
    public class restInterface
    {
        private readonly ConnectionSettings _proxy;
        private string _response;

        public HttpWebRequest request;
        public string Uri { get; set; }
        public RestMethod Method { get; set; }
        /// <summary>
        /// Milliseconds, so 100 seconds; only MakeRequest applies it.
        /// </summary>
        public int Timeout { get; set; } = 100000;
        public string ContentType { get; set; }
        public string PostData { get; set; }

        public restInterface() { }

        public restInterface(string uri)
        {
            Uri = uri;
            request = (HttpWebRequest)WebRequest.Create(uri);
        }

        public restInterface(string uri, ConnectionSettings proxy) : this(uri)
        {
            _proxy = proxy;
            request.Proxy = Proxy();
        }

        private WebProxy Proxy()
        {
            return new WebProxy(_proxy.Server, _proxy.Port) { Credentials = new NetworkCredential(_proxy.User, _proxy.Password) };
        }

        /// <summary>
        /// The body is written only when it is not null, and ContentLength is set before the
        /// request stream is opened; the reply is read as UTF-8.
        /// </summary>
        private static string Send(HttpWebRequest webRequest, string body)
        {
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                webRequest.ContentLength = data.Length;
                using (Stream stream = webRequest.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = webRequest.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Envía el cuerpo en JSON con la petición configurada y guarda la respuesta.
        /// </summary>
        public void ConsumeServiceJson(object body)
        {
            // The caller sets request's method and content type beforehand; a null body serializes
            // to the text null, so a body is always written.
            _response = Send(request, JsonConvert.SerializeObject(body));
        }

        public T DeserializeJson<T>()
        {
            return JsonConvert.DeserializeObject<T>(_response);
        }

        /// <summary>
        /// Hace la petición con Uri, Method, Timeout, ContentType y PostData, y devuelve la respuesta.
        /// </summary>
        public string MakeRequest()
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Uri);
            webRequest.Method = Method.ToString();
            webRequest.Timeout = Timeout;
            webRequest.ContentType = ContentType;
            if (_proxy != null)
                webRequest.Proxy = Proxy();
            // GET sends no body; any other method sends PostData, or an empty body with
            // ContentLength 0 when it is null.
            return Send(webRequest, Method == RestMethod.GET ? null : PostData ?? "");
        }
    }
}
