// Stand-in for SMO and SQL Server: a server is a folder, named by its path,
// and each database on it is a file <database name>.mdf in that folder.
using System;
using System.IO;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private string name;

        /// <summary>
        /// Throws here when the folder is missing; SMO's Server connects lazily and fails on first
        /// use.
        /// </summary>
        public Server(string name)
        {
            if (!Directory.Exists(name))
                throw new DirectoryNotFoundException("the server folder " + name + " does not exist");

            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public Information Information
        {
            get { return new Information(); }
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        internal string DatabaseFileName(string databaseName)
        {
            return Path.Combine(name, databaseName + ".mdf");
        }
    }

    public class Information
    {
        public Version Version
        {
            get { return typeof(Information).Assembly.GetName().Version; }
        }
    }

    public class DatabaseCollection
    {
        private Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        public Database this[string name]
        {
            get { return File.Exists(server.DatabaseFileName(name)) ? new Database() : null; }
        }
    }

    public class Database
    {
    }
}
