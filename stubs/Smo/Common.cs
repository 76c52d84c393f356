// Stand-in for SMO and SQL Server: the progress event of a backup.
using System;

namespace Microsoft.SqlServer.Management.Common
{
    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    public class PercentCompleteEventArgs : EventArgs
    {
        public PercentCompleteEventArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; private set; }
    }
}
