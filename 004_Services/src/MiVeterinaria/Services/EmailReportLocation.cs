using System;
using System.IO;
using System.Linq;

namespace MiVeterinaria.Services
{
    public static class EmailReportLocation
    {
        /// <summary>
        /// False when the data folder is on another machine: a UNC path (\\servidor\recurso), a mapped
        /// network drive or a network mount (nfs, cifs...); true for a folder on this machine.
        /// </summary>
        public static bool IsLocalData(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return false;
            if (directory.StartsWith(@"\\", StringComparison.Ordinal) || directory.StartsWith("//", StringComparison.Ordinal)) return false;
            try
            {
                string full = Path.GetFullPath(directory);
                // The drive or mount point holding the folder: the longest root that contains it.
                var drive = DriveInfo.GetDrives()
                    .Where(d => full.StartsWith(d.Name, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    .OrderByDescending(d => d.Name.Length).FirstOrDefault();
                return drive == null || drive.DriveType != DriveType.Network;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return true;
            }
        }
    }
}
