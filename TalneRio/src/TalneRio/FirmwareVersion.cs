/*
 * Groups the firmware files parsed from one manifest with the description, hardware type and
 * version read from its first lines, plus the directory that holds the files. Files keep the order
 * in which they were added, and both equality and hashing depend on that order as well as on all
 * four strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalneRio
{
    public class FirmwareVersion
    {
        /// <summary>
        /// Shared by all instances: the manager opens this name in each version directory, and the
        /// TFTP status code ignores requests for it.
        /// </summary>
        public static string FirmwareIndexFile = "firmwareindex.txt";

        public FirmwareVersion(string firmwareDir)
        {
            FirmwareFiles = new List<FirmwareFile>();
            FirmwareDirectory = firmwareDir;
        }

        public void AddFirmwareFile(FirmwareFile fwFile)
        {
            FirmwareFiles.Add(fwFile);
        }

        public string Version { get; set; }

        public string HardwareType { get; set; }

        public string FirmwareDescription { get; set; }

        /// <summary>
        /// Created empty in the constructor and grown only through AddFirmwareFile; the private
        /// setter keeps the list instance fixed.
        /// </summary>
        public IList<FirmwareFile> FirmwareFiles { get; private set; }

        public string FirmwareDirectory { get; private set; }

        public override bool Equals(object obj)
        {
            FirmwareVersion firmwareVersion = obj as FirmwareVersion;
            if (firmwareVersion != null)
            {
                // SequenceEqual calls FirmwareFile.Equals position by position, so the same files
                // in a different order make two versions unequal.
                return Version == firmwareVersion.Version &&
                       HardwareType == firmwareVersion.HardwareType &&
                       FirmwareDescription == firmwareVersion.FirmwareDescription &&
                       FirmwareDirectory == firmwareVersion.FirmwareDirectory &&
                        FirmwareFiles.SequenceEqual(firmwareVersion.FirmwareFiles);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            var hashCode = 1250110016;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Version);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(HardwareType);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FirmwareDescription);
            // Hashes the files in order, as Equals compares them.
            hashCode = FirmwareFiles.Aggregate(hashCode, (fileHash, file) => fileHash * -1521134295 + file.GetHashCode());
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FirmwareDirectory);
            return hashCode;
        }
    }
}
