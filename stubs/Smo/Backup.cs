// Stand-in for SMO and SQL Server: a database backup copies the database's file
// to the file of each device.
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum DeviceType
    {
        File
    }

    public enum BackupActionType
    {
        Database
    }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Backup
    {
        private List<BackupDeviceItem> devices = new List<BackupDeviceItem>();

        public List<BackupDeviceItem> Devices
        {
            get { return devices; }
        }

        public string Database { get; set; }
        public BackupActionType Action { get; set; }
        public bool Initialize { get; set; }
        public int PercentCompleteNotification { get; set; }

        public event PercentCompleteEventHandler PercentComplete;

        public void SqlBackup(Server server)
        {
            foreach (BackupDeviceItem device in devices)
                File.Copy(server.DatabaseFileName(Database), device.Name, Initialize);

            // Raises one 100 percent event and ignores PercentCompleteNotification, whereas SMO
            // reports progress at each interval of that setting.
            if (PercentComplete != null)
                PercentComplete(this, new PercentCompleteEventArgs(100));
        }
    }
}
