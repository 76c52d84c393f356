/*
 * Packs a list of file paths into one new zip archive with SharpZipLib, writing every addition in
 * a single update.
 */
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;

namespace SqlDatabaseBackup
{
    public class ArchiveManager
    {
        public ArchiveManager()
        {
        }

        public static void ArchiveFiles(string archivePath, ArrayList filesToArchive)
        {
            ZipFile zipFile = ZipFile.Create(archivePath);

            zipFile.BeginUpdate();

            foreach (string file in filesToArchive)
            {
                zipFile.Add(file);
            }

            // The entries are written here. Close then releases the archive file.
            zipFile.CommitUpdate();
            zipFile.Close();
        }
    }
}
