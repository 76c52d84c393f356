/*
 * Exposes the name attribute of the configured Server element as a string.
 */
using System.Configuration;

namespace SqlDatabaseBackup.Configuration
{
    public class Server : ConfigurationElement
    {
        [ConfigurationProperty("name")]
        public string Name
        {
            get { return base["name"] as string; }
        }
    }
}
