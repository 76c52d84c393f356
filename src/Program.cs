/*
 * Backs up the configured SQL Server databases to files, can zip those files, and reports progress
 * to the console and the Windows event log. Main loads the configuration, creates an SMO server
 * object, then runs ProcessBackup before ArchiveFiles. The two share the static OutputFiles list:
 * the first fills it with backup paths, and the second zips those files and deletes them. Backup
 * and archive errors are logged and rethrown, which ends the run. A failed server lookup or file
 * deletion is only logged.
 */
using System;
using System.Collections;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ConfigurationManager = SqlDatabaseBackup.Configuration.ConfigurationManager;
using System.Diagnostics;
using System.IO;

namespace SqlDatabaseBackup
{
    class Program
    {
        static private ConfigurationManager configuration;
        /// <summary>
        /// Collects the path of each backup file written, in order, for ArchiveFiles to zip and
        /// delete.
        /// </summary>
        static private ArrayList OutputFiles = new ArrayList();

        static void Main(string[] args)
        {
            configuration = ConfigurationManager.GetConfiguration();

            LogMessage("SqlDatabaseBackup process started", EventLogEntryType.Information);

            Server server = GetServer();

            // GetServer has already logged the error, so the run ends here without further output.
            if (server == null) return;

            Console.WriteLine(server.Name + " " + server.Information.Version);

            ProcessBackup(server);
            ArchiveFiles();

            Console.WriteLine();

            LogMessage("SqlDatabaseBackup process complete", EventLogEntryType.Information);

            if (configuration.UserInput.Require.ToLower() == "true")
            {
                Console.WriteLine("Processing complete, press the Enter key to continue");
                Console.ReadLine();
            }
        }

        private static void ProcessBackup(Server server)
        {
            Console.WriteLine("Starting the backup process...");

            try
            {
                string path = configuration.Backup.Path;

                // Appends a trailing separator so a file name can be concatenated directly.
                if (path[path.Length-1] != Path.DirectorySeparatorChar)
                    path += Path.DirectorySeparatorChar;

                for(int i = 0; i < configuration.Databases.Count; i++)
                {
                    string databaseName = configuration.Databases[i].Name;

                    // Databases that are missing on the server are skipped without any message.
                    if (server.Databases[databaseName] != null)
                    {
                        // The stamp has the form yyyyMMdd HHmmss with a space. For example,
                        // database Sales under path Backups\ becomes Backups\Sales_, then the
                        // stamp, then .bak.
                        string backupPath = string.Format("{0}{1}_{2}.bak", path, databaseName, DateTime.Now.ToString("yyyyMMdd HHmmss"));

                        BackupDatabase(server, databaseName, backupPath);

                        OutputFiles.Add(backupPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error processing backup, " + ex.Message, EventLogEntryType.Error);

                // Rethrowing stops the loop, so later databases are not backed up and the success
                // message below is not logged.
                throw;
            }

            LogMessage("Backup process completed successfully", EventLogEntryType.Information);
        }

        private static Server GetServer()
        {
            Server server = null;

            try
            {
                server = new Server(configuration.Server.Name);
            }
            catch (Exception ex)
            {
                LogMessage("Error connecting to server, " + ex.Message, EventLogEntryType.Error);
            }

            return server;
        }

        private static void BackupDatabase(Server server, string databaseName, string backupPath)
        {
            try
            {
                Console.Write("Backing up database " + databaseName + " to " + backupPath + "...");

                Backup backup = new Backup();

                backup.Devices.Add(new BackupDeviceItem(backupPath, DeviceType.File));

                backup.Database = databaseName;
                backup.Action = BackupActionType.Database;
                // Initialize overwrites any existing backup sets in the target file instead of
                // appending to it.
                backup.Initialize = true;

                // With notification set to 100 percent, the handler runs once at the end. It
                // finishes the line started by Console.Write above.
                backup.PercentCompleteNotification = 100;
                backup.PercentComplete += new PercentCompleteEventHandler(backup_PercentComplete);

                backup.SqlBackup(server);
            }
            catch (Exception ex)
            {
                LogMessage("Error backing up database, " + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        static void backup_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            Console.WriteLine(" complete");
        }

        static void ArchiveFiles()
        {
            // Only the exact lowercase string true enables archiving, unlike the case-insensitive
            // UserInput check.
            if (configuration.Archive.ArchiveFiles == "true")
            {
                Console.WriteLine();
                Console.WriteLine("Starting the archive process...");

                try
                {
                    string path = configuration.Backup.Path;

                    if (path[path.Length-1] != Path.DirectorySeparatorChar)
                        path += Path.DirectorySeparatorChar;

                    // The archive stamp uses an underscore, yyyyMMdd_HHmmss, unlike the space in
                    // backup file names.
                    string archivePath = path + string.Format(configuration.Archive.Filename, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                    ArchiveManager.ArchiveFiles(archivePath, OutputFiles);

                    LogMessage("Archive process completed successfully", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    LogMessage("Error archiving files, " + ex.Message, EventLogEntryType.Error);
                    throw;
                }

                // This block runs only if the archive succeeded, because a failure above rethrows.
                // Deletion errors are logged but not rethrown, and the first one stops deletion of
                // the remaining files.
                try
                {
                    foreach (string file in OutputFiles)
                    {
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Error deleting files, " + ex.Message, EventLogEntryType.Error);
                }
            }
        }

        static private void LogMessage(string message, EventLogEntryType type)
        {
            // Registers the source under the configured log the first time it is missing, before
            // any entry is written with it.
            if (!EventLog.SourceExists(configuration.Logging.SourceName))
                EventLog.CreateEventSource(configuration.Logging.SourceName, configuration.Logging.LogName);

            EventLog log = new EventLog();

            log.Source = configuration.Logging.SourceName;
            log.WriteEntry(message, type);

            // Every logged message is also echoed to the console.
            Console.WriteLine(message);
        }
    }
}
