/*
 * Finds the firmware versions that can be used by scanning subdirectories of the working directory
 * whose names start with "v" and a digit. Each one's manifest is parsed into a FirmwareVersion,
 * and only versions whose listed files all exist are kept. Parsing takes the description and
 * hardware type from the first line and the version from the second, then splits the rest at "*"
 * into per-file blocks of "Name: value" lines. A block must pass a line-count threshold and a
 * required-parameter check for its hardware type before its file is added.
 * GetFirmwareVersionFromFile applies the same parsing and validation to a single manifest path.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Text.RegularExpressions;

namespace TalneRio
{
    public class FirmwareVersionsManager
    {
        /// <summary>
        /// Creates a map of firmware versions.
        /// </summary>
        public FirmwareVersionsManager()
        {
            // The list must exist before loading, because LoadAvailableFirmwareVersions appends to
            // it; constructing a manager therefore performs file I/O.
            AvailableFirmwareVersions = new List<FirmwareVersion>();
            LoadAvailableFirmwareVersions();
        }

        public IList<FirmwareVersion> AvailableFirmwareVersions { get; private set; }

        /// <summary>
        /// Loads available firmware versions
        /// </summary>
        private void LoadAvailableFirmwareVersions()
        {
            // Uses the working directory at construction time, so the versions found depend on
            // where the process was started.
            DirectoryInfo firmwareDir = new DirectoryInfo(Directory.GetCurrentDirectory());
            foreach (DirectoryInfo firmware in firmwareDir.GetDirectories())
            {
                // Matches names such as "v2" or "v10_beta" but not "version2" or "2v"; the pattern
                // only requires the prefix.
                if (Regex.Match(firmware.Name, @"^v\d+").Success)
                {
                    // ParseFirmwareVersionFile yields null when the manifest is missing, and
                    // ValidateFirmwareVersion rejects null, so such directories are skipped.
                    FirmwareVersion parsedVersion = ParseFirmwareVersionFile(firmware);
                    if (ValidateFirmwareVersion(parsedVersion))
                    {
                        AvailableFirmwareVersions.Add(parsedVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Deserializes a firmware file into a FirmwareVersion class.
        /// </summary>
        /// <param name="firmwareFilePath"></param>
        /// <returns></returns>
        public static FirmwareVersion GetFirmwareVersionFromFile(string firmwareFilePath)
        {
            FileInfo firmwareFile = new FileInfo(firmwareFilePath);
            // Unlike the directory scan, nothing here catches a missing file, so the exception
            // from StreamReader reaches the caller. The manifest's own directory becomes
            // FirmwareDirectory, so listed files are looked for beside it.
            using (StreamReader sr = new StreamReader(firmwareFile.FullName))
            {
                FirmwareVersion version = ParseFirmwareVersionFileContents(sr, firmwareFile.Directory.FullName);

                if (ValidateFirmwareVersion(version))
                {
                    return version;
                }
                else
                {
                    // Null means the manifest produced no accepted file blocks or named a file
                    // that does not exist.
                    return null;
                }
            }
        }

        /// <summary>
        /// Parses the firmware manifest (aka firmwareindex.txt) to extract firmware verions.
        /// </summary>
        /// <param name="firmwareDirectory"></param>
        protected static FirmwareVersion ParseFirmwareVersionFile(DirectoryInfo firmwareDirectory)
        {
            try
            {
                // The path is built from the directory's short Name and resolves against the
                // current directory, which is the one being scanned. Only FileNotFoundException is
                // caught, so other I/O errors propagate.
                using (StreamReader sr = new StreamReader(firmwareDirectory.Name + '\\' + FirmwareVersion.FirmwareIndexFile))
                {
                    return ParseFirmwareVersionFileContents(sr, firmwareDirectory.FullName);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // version does not exist, continue to next
            }
            return null;
        }



        /// <summary>
        /// Parses the manifest file to determine firmware input and output files.
        /// </summary>
        /// <param name="fileContents"></param>
        protected static FirmwareVersion ParseFirmwareVersionFileContents(StreamReader fileContents, string firmwareDir)
        {
            FirmwareVersion parsedVersion = new FirmwareVersion(firmwareDir);

            // A first line of "Digital Lynx SX Firmware Update" gives HardwareType
            // "DigitalLynxSX": the greedy group captures the text before the last whitespace that
            // is followed by "Firmware", and then its spaces are removed. A line without
            // "Firmware", or an empty stream, leaves HardwareType null.
            parsedVersion.FirmwareDescription = fileContents.ReadLine();
            Match hardwareTypeMatch = Regex.Match(parsedVersion.FirmwareDescription ?? string.Empty, @"(.+)\s+Firmware.*");
            if (hardwareTypeMatch.Success)
            {
                parsedVersion.HardwareType = hardwareTypeMatch.Groups[1].ToString().Replace(" ", string.Empty);
            }
            // A second line of "Version: 3.12" sets Version to "3.12". The match may occur
            // anywhere in the line, and a line that does not match leaves Version null.
            Match versionMatch = Regex.Match(fileContents.ReadLine() ?? string.Empty, @"Version:\s+(\d+\.\d+)");
            if (versionMatch.Success)
            {
                parsedVersion.Version = versionMatch.Groups[1].ToString();
            }

            // Split the contents by the * for the firmware files and then again at the endline
            string remainingContents = fileContents.ReadToEnd();
            // A rest with no "*" lists no files; the text before the first "*" splits into an empty
            // entry that the length check drops.
            string[] allfwLines = remainingContents.Contains("*") ? remainingContents.Substring(remainingContents.IndexOf("*")).Split('*') : new string[0];
            foreach (string fwFileDescription in allfwLines)
            {
                // These are the block's lines in order, and the first is the text after "*" on the
                // same line. StringSplitOptions.None keeps blank lines, so they count toward the
                // threshold.
                string[] fwFileParams = fwFileDescription.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // A block needs more lines than the threshold: at least 6 for "SAT2" and at least
                // 8 for "DigitalLynxSX". Any other type passes with one line, but its files are
                // then refused by AllFirmwareParametersValidForHardware.
                if (fwFileParams.Length > GetRequiredItemsForHardware(parsedVersion.HardwareType))
                {
                    FirmwareFile fwFile = new FirmwareFile();
                    var fileParameters = fwFileParams.GetEnumerator();
                    fileParameters.MoveNext();
                    // The first line is kept as the description and is never parsed as a
                    // parameter.
                    fwFile.FileDescription = (string)fileParameters.Current;

                    while (fileParameters.MoveNext())
                    {
                        // A line such as "Checksum: ABCD" gives the name "Checksum" and the value
                        // "ABCD"; lines without a word, a colon and whitespace are skipped.
                        Match paramMatch = Regex.Match((string)fileParameters.Current, @"(\w+):\s+(.+)");
                        if (paramMatch.Success)
                        {
                            string param = paramMatch.Groups[1].ToString();
                            string value = paramMatch.Groups[2].ToString();
                            // perform some validation on the parameter value, then add it if it is valid
                            bool valueIsValid = false;
                            // Names not listed here leave valueIsValid false and are dropped. The
                            // checks are unanchored and only need a matching substring, so
                            // "Length: 12kB" passes because "12" matches.
                            switch (param)
                            {
                                case "Version":
                                    valueIsValid = Regex.Match(value, @"\d+\.\d+").Success;
                                    break;
                                case "Filename":
                                    valueIsValid = Regex.Match(value, @"[\w|-]+\.\w+").Success;
                                    break;
                                case "Length":
                                    valueIsValid = Regex.Match(value, @"\d+").Success;
                                    break;
                                case "Memory":
                                case "Address":
                                case "Checksum":
                                case "WriteProtectCode":
                                    valueIsValid = Regex.Match(value, @"\w+").Success;
                                    break;
                            }
                            if (valueIsValid)
                            {
                                fwFile.AddParameter(param, value);
                            }
                        }
                    }

                    // A block missing any required parameter is dropped without notice, while
                    // other blocks from the same manifest can still be kept.
                    if (AllFirmwareParametersValidForHardware(fwFile, parsedVersion.HardwareType))
                    {
                        parsedVersion.AddFirmwareFile(fwFile);
                    }
                }

            }

            return parsedVersion;
        }

        private static int GetRequiredItemsForHardware(string hardwareType)
        {
            switch (hardwareType)
            {
                case "SAT2":
                    return 5;
                case "DigitalLynxSX":
                    return 7;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// SAT2 needs Version, Filename, Checksum and Length, and DigitalLynxSX also needs Memory
        /// and Address. WriteProtectCode is optional for both. Any other hardware type, including
        /// null, accepts no file.
        /// </summary>
        private static bool AllFirmwareParametersValidForHardware(FirmwareFile fwFile, string hardwareType)
        {
            switch (hardwareType)
            {
                case "SAT2":
                    return fwFile.FileVersion != null &&
                     fwFile.FileName != null &&
                     fwFile.FileChecksum != null &&
                     fwFile.FileLength != null;
                case "DigitalLynxSX":
                    return fwFile.FileVersion != null &&
                     fwFile.FileName != null &&
                     fwFile.FileChecksum != null && 
                     fwFile.FileLength != null && 
                     fwFile.FileDestinationMemoryType != null && 
                     fwFile.FileDestinationMemoryAddress != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks that all files specified in the firmware index are present.
        /// </summary>
        /// <param name="fwVersion">Firmware version object with firmware directory and list of firmware files.</param>
        /// <returns>A bool indicating whether all files exists.</returns>
        private static bool ValidateFirmwareVersion(FirmwareVersion fwVersion)
        {
            // A version with no accepted files is invalid, so a manifest with an unrecognized
            // hardware type never reaches the available list.
            if (fwVersion == null || fwVersion.FirmwareFiles.Count == 0)
            {
                return false;
            }

            foreach (FirmwareFile file in fwVersion.FirmwareFiles)
            {
                // Paths are joined with a backslash, and a single missing file rejects the whole
                // version.
                if (!File.Exists(fwVersion.FirmwareDirectory + "\\" + file.FileName))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
