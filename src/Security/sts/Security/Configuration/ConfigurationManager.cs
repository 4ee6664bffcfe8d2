/*
 * Both getters pass straight through to System.Configuration.ConfigurationManager, so connection
 * strings and app settings come from the running application's config file.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Minotia.Configuration
{
    /// <summary>
    /// The service's settings, read from the application's config file.
    /// </summary>
    public static class ConfigurationManager
    {
        public static ConnectionStringSettingsCollection ConnectionStrings
        {
            get { return System.Configuration.ConfigurationManager.ConnectionStrings; }
        }

        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }
    }
}
