/*
 * Maps the BackupSettings section of the application configuration file onto typed objects.
 * GetConfiguration returns the section, each section property exposes a child element by its name,
 * and each element exposes its XML attributes as strings. The Databases collection builds a
 * Database element for every child entry and keys entries by name.
 */
using System.Configuration;

namespace SqlDatabaseBackup.Configuration
{
    /// <summary>
    /// Holds the require attribute. The program waits for Enter at the end only when this reads
    /// true, in any letter case.
    /// </summary>
    public class UserInput : ConfigurationElement
    {
        [ConfigurationProperty("require")]
        public string Require
        {
            get { return base["require"] as string; }
        }
    }

    public class ConfigurationManager : ConfigurationSection
    {
        /// <summary>
        /// Returns null when the BackupSettings section is absent or declared with a different
        /// handler type, because the cast uses as.
        /// </summary>
        public static ConfigurationManager GetConfiguration()
        {
            return System.Configuration.ConfigurationManager.GetSection("BackupSettings") as ConfigurationManager;
        }

        /// <summary>
        /// The Server node
        /// </summary>
        [ConfigurationProperty("Server")]
        public Server Server
        {
            get { return this["Server"] as Server; }
        }

        [ConfigurationProperty("Databases")]
        public Databases Databases
        {
            get { return this["Databases"] as Databases; }
        }

        [ConfigurationProperty("Backup")]
        public Backup Backup
        {
            get { return this["Backup"] as Backup; }
        }

        [ConfigurationProperty("Archive")]
        public Archive Archive
        {
            get { return this["Archive"] as Archive; }
        }

        [ConfigurationProperty("Logging")]
        public Logging Logging
        {
            get { return this["Logging"] as Logging; }
        }

        [ConfigurationProperty("UserInput")]
        public UserInput UserInput
        {
            get { return this["UserInput"] as UserInput; }
        }
    }

    public class Backup : ConfigurationElement
    {
        [ConfigurationProperty("path")]
        public string Path
        {
            get { return base["path"] as string; }
        }
    }

    public class Archive : ConfigurationElement
    {
        /// <summary>
        /// Program archives only when this attribute is exactly lowercase true. Any other value,
        /// including True, skips archiving.
        /// </summary>
        [ConfigurationProperty("archivefiles")]
        public string ArchiveFiles
        {
            get { return base["archivefiles"] as string; }
        }

        /// <summary>
        /// Used as a format string with the timestamp as argument zero, so a value like
        /// backup_{0}.zip gets the stamp inserted at {0}.
        /// </summary>
        [ConfigurationProperty("filename")]
        public string Filename
        {
            get { return base["filename"] as string; }
        }
    }

    public class Logging : ConfigurationElement
    {
        [ConfigurationProperty("logname")]
        public string LogName
        {
            get { return base["logname"] as string; }
        }

        /// <summary>
        /// Program creates the event source under the logname log when the source does not exist
        /// yet.
        /// </summary>
        [ConfigurationProperty("sourcename")]
        public string SourceName
        {
            get { return base["sourcename"] as string; }
        }
    }

    /// <summary>
    /// A collection of databases to backup
    /// </summary>
    public class Databases : ConfigurationElementCollection
    {
        /// <summary>
        /// The database at the specified index
        /// </summary>
        public Database this[int index]
        {
            get { return BaseGet(index) as Database; }
            // Replacing an element removes the old one first, so the new element takes the same
            // position.
            set
            {
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Create a new database element
        /// </summary>
        /// <returns>A new database element</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            return new Database();
        }

        /// <summary>
        /// Get the key (name) of the element
        /// </summary>
        /// <param name="element">The element</param>
        /// <returns>The key</returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Elements are keyed by name, so the name attribute identifies each database entry in
            // the collection.
            return ((Database)element).Name;
        }
    }
}
