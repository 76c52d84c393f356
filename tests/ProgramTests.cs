/*
 * Runs the built program as a separate mono process against a temporary server folder holding two
 * .mdf database files, then checks its console output, the backup folder and a file-based event
 * log. Each test instance gets its own random folder: the constructor fills it and copies the
 * program with its libraries beside it, and Dispose deletes it all. Start writes the config file
 * for the case at hand before launching the process, and Run waits for the exit and returns
 * everything printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace SqlDatabaseBackup.Tests
{
    /// <summary>
    /// Runs SqlDatabaseBackup.exe under mono, with a settings file, a stand-in server folder and a backup folder of its own
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Every path the tests use lies below this folder, so one recursive delete in Dispose
        /// clears all of it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string ServerFolder { get { return Path.Combine(dir, "server"); } }
        private string BackupFolder { get { return Path.Combine(dir, "backups"); } }
        private string EventLogFolder { get { return Path.Combine(dir, "eventlog"); } }

        public ProgramTests()
        {
            Directory.CreateDirectory(ServerFolder);
            Directory.CreateDirectory(BackupFolder);
            // The contents follow the rule the backup checks expect: the lowercased database name
            // plus " data".
            File.WriteAllText(Path.Combine(ServerFolder, "Sales.mdf"), "sales data");
            File.WriteAllText(Path.Combine(ServerFolder, "Inventory.mdf"), "inventory data");

            // The program runs from dir, so its config file written by Start sits beside the exe.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith("SqlDatabaseBackup.exe"))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Process Start(string server, string archiveFiles, string require)
        {
            // The doubled braces leave a literal {0} in the archive file name, which the program
            // fills with its timestamp; Missing is listed but has no .mdf file.
            File.WriteAllText(Path.Combine(dir, "SqlDatabaseBackup.exe.config"), string.Format(@"<configuration>
  <configSections>
    <section name=""BackupSettings"" type=""SqlDatabaseBackup.Configuration.ConfigurationManager, SqlDatabaseBackup"" />
  </configSections>
  <BackupSettings>
    <Server name=""{0}"" />
    <Databases><add name=""Sales"" /><add name=""Inventory"" /><add name=""Missing"" /></Databases>
    <Backup path=""{1}"" />
    <Archive archivefiles=""{2}"" filename=""Backup_{{0}}.zip"" />
    <Logging logname=""BackupLog"" sourcename=""BackupSource"" />
    <UserInput require=""{3}"" />
  </BackupSettings>
</configuration>", server, BackupFolder, archiveFiles, require));

            // The exe path is quoted so that a temp path with spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "SqlDatabaseBackup.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Makes mono keep event log entries as files, one folder per log name under
            // EventLogFolder.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            return Process.Start(info);
        }

        private string Run(string server, string archiveFiles)
        {
            using (Process process = Start(server, archiveFiles, "false"))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private void AssertBackupOfEachDatabase(Dictionary<string, string> contentsByFile)
        {
            // Keys by the file name part before the first underscore, so "Sales_<timestamp>.bak"
            // gives "Sales"; two backups of one database throw here.
            Dictionary<string, string> contentsByDatabase = contentsByFile.ToDictionary(backup => Path.GetFileName(backup.Key).Split('_')[0], backup => backup.Value);
            Assert.Equal(new[] { "Inventory", "Sales" }, contentsByDatabase.Keys.OrderBy(name => name));
            Assert.All(contentsByFile.Keys, name => Assert.EndsWith(".bak", name));
            // The part after the first underscore must parse with a space between date and time,
            // unlike the archive name.
            Assert.All(contentsByFile.Keys, name => AssertTakenNow(Path.GetFileNameWithoutExtension(name).Split('_')[1], "yyyyMMdd HHmmss"));
            Assert.All(contentsByDatabase, backup => Assert.Equal(backup.Key.ToLower() + " data", backup.Value));
        }

        private void AssertTakenNow(string timestamp, string format)
        {
            // Passes only for a time within the last minute up to now.
            Assert.InRange(DateTime.ParseExact(timestamp, format, null), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void BacksUpTheListedDatabasesThatTheServerHasIntoAZipAndLogsEachStep()
        {
            string output = Run(ServerFolder, "true");

            Assert.Contains("Backing up database Sales to ", output);
            Assert.DoesNotContain("Missing", output);
            // With archiving on, the .bak files must be gone, leaving just the zip.
            Assert.Empty(Directory.GetFiles(BackupFolder, "*.bak"));
            string archive = Assert.Single(Directory.GetFiles(BackupFolder));
            Assert.Matches(@"Backup_\d{8}_\d{6}\.zip$", archive);
            AssertTakenNow(Path.GetFileNameWithoutExtension(archive).Substring("Backup_".Length), "yyyyMMdd_HHmmss");
            using (ZipFile zipFile = new ZipFile(archive))
                AssertBackupOfEachDatabase(zipFile.Cast<ZipEntry>().ToDictionary(entry => entry.Name, entry => new StreamReader(zipFile.GetInputStream(entry)).ReadToEnd()));

            // Each file in the log's folder is one entry.
            string[] log = Directory.GetFiles(Path.Combine(EventLogFolder, "BackupLog")).Select(File.ReadAllText).ToArray();
            Assert.All(log, entry => Assert.Contains("Source: BackupSource", entry));
            Assert.Contains(log, entry => entry.EndsWith("SqlDatabaseBackup process started"));
            Assert.Contains(log, entry => entry.EndsWith("Archive process completed successfully"));
            Assert.Contains(log, entry => entry.EndsWith("SqlDatabaseBackup process complete"));
        }

        [Fact]
        public void LeavesTheBackupFilesWhenArchivingIsOff()
        {
            Run(ServerFolder, "false");

            // With archiving off, the folder holds only the .bak files, each read for its
            // contents.
            AssertBackupOfEachDatabase(Directory.GetFiles(BackupFolder).ToDictionary(file => file, File.ReadAllText));
        }

        [Fact]
        public void LogsTheErrorAndStopsWhenABackupFails()
        {
            // Without the target folder, copying a database file fails.
            Directory.Delete(BackupFolder);

            string output = Run(ServerFolder, "true");

            Assert.Contains("Error backing up database, ", output);
            Assert.DoesNotContain("Backup process completed successfully", output);
            Assert.DoesNotContain("Starting the archive process", output);
        }

        [Fact]
        public void LogsTheErrorAndBacksUpNothingWhenTheServerCannotBeReached()
        {
            // Constructing a server for a folder that does not exist throws.
            string output = Run(Path.Combine(dir, "nowhere"), "true");

            Assert.Contains("Error connecting to server, ", output);
            Assert.DoesNotContain("process complete", output);
            Assert.Empty(Directory.GetFiles(BackupFolder));
        }

        [Fact]
        public void WaitsForEnterWhenInputIsRequired()
        {
            using (Process process = Start(ServerFolder, "true", "true"))
            {
                string line;
                // A null line means the output ended without the prompt, so the assertion fails
                // instead of looping.
                while ((line = process.StandardOutput.ReadLine()) != "Processing complete, press the Enter key to continue")
                    Assert.NotNull(line);

                // Gives a process that did not wait time to exit before the check.
                Thread.Sleep(500);
                Assert.False(process.HasExited);
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(10000));
            }
        }
    }
}
