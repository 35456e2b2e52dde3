/*
 * Holds one firmware file's parameters, parsed from a manifest block, as name/value pairs. Each
 * known name is exposed through a read-only property that yields null when the name is absent.
 * AddParameter keeps the last value given for a repeated name. Equality compares the whole
 * parameter map regardless of insertion order, and the hash is built from the known parameter
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalneRio
{
    public class FirmwareFile
    {
        /// <summary>
        /// Keyed by the word before the colon in a manifest line, such as "Filename" or "Version",
        /// with one value per name.
        /// </summary>
        private Dictionary<string, string> _firmwareParameters = new Dictionary<string, string>();

        public FirmwareFile()
        {
        }

        /// <summary>
        /// A repeated name overwrites the earlier value instead of throwing, so a block listing
        /// "Length: 10" and then "Length: 12" keeps 12.
        /// </summary>
        public void AddParameter(string parameter, string value)
        {
            if (_firmwareParameters.ContainsKey(parameter))
            {
                _firmwareParameters[parameter] = value;
            }
            else
            {
                _firmwareParameters.Add(parameter, value);
            }
        }

        /// <summary>
        /// Returns null rather than an empty string when no "Filename" was added; the manager's
        /// validators treat null as a missing parameter.
        /// </summary>
        public string FileName
        {
            get
            {
                string fwFilename = "";
                if (_firmwareParameters.TryGetValue("Filename", out fwFilename))
                {
                    return fwFilename;
                }
                else
                {
                    return null;
                }
            }
        }

        public string FileVersion
        {
            get
            {
                // Dictionary keys are unique, so this scan finds at most one match and gives null
                // when "Version" is absent, the same result as the TryGetValue-based properties.
                return _firmwareParameters.Where(kvp => kvp.Key == "Version").Select(kvp => kvp.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// Description is kept outside the parameter map, so Equals and GetHashCode ignore it.
        /// </summary>
        public string FileDescription { get; set; }

        public string FileDestinationMemoryType
        {
            get
            {
                return _firmwareParameters.Where(kvp => kvp.Key == "Memory").Select(kvp => kvp.Value).FirstOrDefault();
            }
        }

        public string FileDestinationMemoryAddress
        {
            get
            {
                string fwAddress = "";
                if (_firmwareParameters.TryGetValue("Address", out fwAddress))
                {
                    return fwAddress;
                }
                else
                {
                    return null;
                }
            }
        }

        public string FileChecksum
        {
            get
            {
                string fwChecksum = "";
                if (_firmwareParameters.TryGetValue("Checksum", out fwChecksum))
                {
                    return fwChecksum;
                }
                else
                {
                    return null;
                }
            }
        }

        public string FileWriteProtectCode
        {
            get
            {
                return _firmwareParameters.Where(kvp => kvp.Key == "WriteProtectCode").Select(kvp => kvp.Value).FirstOrDefault();
            }
        }

        public string FileLength
        {
            get
            {
                return _firmwareParameters.Where(kvp => kvp.Key == "Length").Select(kvp => kvp.Value).FirstOrDefault();
            }
        }

        public override bool Equals(object obj)
        {
            var file = obj as FirmwareFile;
            if (file != null)
            {
                // Sorting both maps by key makes the comparison independent of insertion order,
                // and SequenceEqual then checks each key/value pair. Both maps must therefore hold
                // the same names with equal values, so a file with one extra parameter is unequal.
                return _firmwareParameters.OrderBy(pair => pair.Key).SequenceEqual(file._firmwareParameters.OrderBy(pair => pair.Key));
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Folds in the parameter values only, so two files that Equals reports equal hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1949214138;
            // EqualityComparer gives 0 for a null value, so a file missing any parameter still
            // hashes without throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileVersion);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileDestinationMemoryType);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileDestinationMemoryAddress);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileChecksum);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileWriteProtectCode);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileLength);
            return hashCode;
        }
    }
}
