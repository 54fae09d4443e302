/*
 * Reads the proxy settings from the configuration service (application Saci, section AppSettings)
 * into a new ConnectionSettings. It returns null when the ProxyEnabled value is false.
 */
using System;
using System.Linq;
using System.Data.SqlClient;


namespace SaciConfig
{
    public static class ProxyConfiguration
    {
        #region Keys definition
        public const string PortKey = "ProxyPort";
        public const string PasswordKey = "ProxyPassword";
        public const string ServerKey = "ProxyServer";
        public const string UserKey = "ProxyUser";
        public const string Enabled = "ProxyEnabled";
        #endregion
        /// <summary>
        /// Gets the proxy configuration from the configuration service
        /// </summary>
        public static ConnectionSettings GetProxyConfiguration()
        {
			SaciReferences.ConfigurationServices.ConfigurationClient cliente = new SaciReferences.ConfigurationServices.ConfigurationClient();

            ConnectionSettings cs = new ConnectionSettings();
            try
            {
                // bool.Parse accepts only true or false, in any case, so any other stored value
                // throws, as int.Parse does below for a non-numeric port.
                if (bool.Parse(cliente.GetValue("Saci", "AppSettings", Enabled)))
                {
                    cs.Password = cliente.GetValue("Saci", "AppSettings", PasswordKey);
                    cs.Port = int.Parse(cliente.GetValue("Saci", "AppSettings", PortKey));
                    cs.Server = cliente.GetValue("Saci", "AppSettings", ServerKey);
                    cs.User = cliente.GetValue("Saci", "AppSettings", UserKey);
                }
                else
                    cs = null;
            }
            catch (Exception)
            {
                // The exception is rethrown, so callers get null only when the proxy is disabled,
                // never after a failure.
                cs = null;
                throw;
            }
            return cs;
        }
    }
}
