/*
 * Checks the firmware updater from package files to a full update. Packages are listed and loaded
 * from index files, and FirmwareUpdateControl checks the subsystem against the package and against
 * its connection's replies. Program.Main serves a package over TFTP while a TFTPServer on port
 * 16911 plays the hardware. NewPackages and Package write the package folders that the tests read,
 * and ScriptedUpdateControl swaps in a scripted command connection. The working directory and the
 * console output are process wide, so each test that changes them restores them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FirmwareUpdater;
using TalneRio;
using TFTPUtil;
using Xunit;

namespace Tests
{
    public class FirmwareUpdaterTests
    {
        /// <summary>
        /// These keys follow every file entry: a SAT2 entry carries a checksum and a length, and a
        /// Digital Lynx SX entry adds a memory and an address.
        /// </summary>
        private const string Sat2Keys = "Checksum: 1A2B3C4D\r\nLength: 2000\r\n";
        private const string DigitalLynxSXKeys = Sat2Keys + "Memory: Flash\r\nAddress: 00010000\r\n";

        /// <summary>A working directory with a package for each hardware type and packages that the rules drop</summary>
        private static string NewPackages()
        {
            string folder = Tftp.NewFolder();
            // Of these folders the listing test expects only v1.0 and v2.0 to survive. v3.0 has no
            // index, v4.0 names a file that is then deleted, v5.0 names an unknown hardware type,
            // and v6.0 has an entry without a checksum.
            Package(folder, "v1.0", "Digital Lynx SX", DigitalLynxSXKeys, "fpga.bin", "boot.bin");
            Package(folder, "v2.0", "SAT2", Sat2Keys, "sat.bin");
            Directory.CreateDirectory(Path.Combine(folder, "v3.0"));
            Package(folder, "v4.0", "SAT2", Sat2Keys, "gone.bin");
            File.Delete(Path.Combine(folder, "v4.0", "gone.bin"));
            Package(folder, "v5.0", "Unknown", DigitalLynxSXKeys, "other.bin");
            Package(folder, "v6.0", "SAT2", "Length: 2000\r\nMemory: Flash\r\n", "nochecksum.bin");
            // Indexes that end early: empty, after the description, and before any file
            string[] indexes = { "", "SAT2 Firmware\r\n", "SAT2 Firmware\r\nVersion: 9.0\r\n" };
            // The truncated indexes go to v7, v8 and v9; for example, i=0 gives v7 with an empty
            // index.
            for (int i = 0; i < indexes.Length; i++)
            {
                string directory = Path.Combine(folder, "v" + (7 + i));
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, FirmwareVersion.FirmwareIndexFile), indexes[i]);
            }
            return folder;
        }

        private static void Package(string folder, string name, string hardware, string keys, params string[] files)
        {
            string directory = Path.Combine(folder, name);
            // The folder name without its leading v is the version, so v2.0 writes Version: 2.0 in
            // the header and in each file entry.
            string index = hardware + " Firmware\r\nVersion: " + name.Substring(1) + "\r\n";
            Directory.CreateDirectory(directory);
            foreach (string file in files)
            {
                // Sizes grow with name length. fpga.bin (8 characters) gets 1000+300*8 = 3400
                // bytes and sat.bin gets 3100, so each spans several 512-byte blocks.
                Tftp.NewFile(Path.Combine(directory, file), 1000 + 300 * file.Length);
                // Each entry is a star line followed by Filename, Version and the hardware's keys.
                index += "*" + file + " image\r\nFilename: " + file + "\r\nVersion: " + name.Substring(1) + "\r\n" + keys;
            }
            File.WriteAllText(Path.Combine(directory, FirmwareVersion.FirmwareIndexFile), index);
        }

        private static FirmwareVersion Load(string folder, string name)
        {
            return FirmwareVersionsManager.GetFirmwareVersionFromFile(Path.Combine(folder, name, FirmwareVersion.FirmwareIndexFile));
        }

        [Fact]
        public void ListsTheUsablePackagesInTheWorkingDirectoryAndLoadsOneFromItsIndex()
        {
            string folder = NewPackages();
            string workingDirectory = Directory.GetCurrentDirectory();
            // FirmwareVersionsManager lists packages from the working directory, so the test
            // points it at the folder and restores the old directory even if listing throws.
            Directory.SetCurrentDirectory(folder);
            List<FirmwareVersion> listed;
            try
            {
                listed = new FirmwareVersionsManager().AvailableFirmwareVersions.OrderBy(version => version.Version).ToList();
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
            }

            // The hardware type comes back as DigitalLynxSX although the index says Digital Lynx
            // SX, and the files keep their index order.
            Assert.Equal(new[] { "1.0 DigitalLynxSX fpga.bin boot.bin", "2.0 SAT2 sat.bin" },
                         listed.Select(version => version.Version + " " + version.HardwareType + " " + string.Join(" ", version.FirmwareFiles.Select(file => file.FileName))));
            // A loaded package equals the listed one, and their file entries compare and hash
            // equal too, so the set built from both lists holds one entry.
            Assert.Equal(listed[1], Load(folder, "v2.0"));
            Assert.Single(new HashSet<FirmwareFile>(listed[1].FirmwareFiles.Concat(Load(folder, "v2.0").FirmwareFiles)));
            // v4.0 loads as null because its file is gone; Program.Main rejects a package path on
            // that null.
            Assert.Null(Load(folder, "v4.0"));
        }

        [Fact]
        public void UpdateControlReadsTheTypeRefusesOtherFirmwareAndStartsTheUpdate()
        {
            string folder = NewPackages();
            // This goes through the MNetCom client, which answers only for SAT2_1 and
            // DigitalLynxSX1; SAT2_9 gets -1 and the constructor throws.
            FirmwareUpdateControl control = new FirmwareUpdateControl("SAT2_1");
            Assert.Equal("SAT2", control.HardwareSubSystemType);
            Assert.Throws<ArgumentException>(() => new FirmwareUpdateControl("SAT2_9"));
            Assert.Throws<ArgumentException>(() => control.StartFirmwareUpdate(Load(folder, "v1.0")));
            Assert.True(control.StartFirmwareUpdate(Load(folder, "v2.0")));
            Assert.True(control.SendStartFirmwareUpdateCommand());
        }

        /// <summary>A command connection that answers from a script</summary>
        private class ScriptedConnection : ICommandConnection
        {
            /// <summary>
            /// Connects decides what Connect returns, and each SendCommand takes the next scripted
            /// reply in order, already split into words.
            /// </summary>
            public bool Connects = true;
            public Queue<IList<string>> Replies = new Queue<IList<string>>();

            public bool Connect(string ipAddress)
            {
                return Connects;
            }

            public IList<string> SendCommand(string command)
            {
                return Replies.Dequeue();
            }
        }

        private class ScriptedUpdateControl : FirmwareUpdateControl
        {
            /// <summary>
            /// Construction alone already connects and queries the subsystem, so the connection
            /// must be set before the object exists; Scripted sets this field just before each
            /// construction.
            /// </summary>
            public static ScriptedConnection Next;

            public ScriptedUpdateControl() : base("SAT2_1")
            {
            }

            protected override bool InitializeConnection(string hwssName)
            {
                // Assigned before base.InitializeConnection so that the base's connect and query
                // use the scripted connection.
                _commandConnection = Next;
                return base.InitializeConnection(hwssName);
            }
        }

        private static ScriptedUpdateControl Scripted(bool connects, params string[][] replies)
        {
            ScriptedUpdateControl.Next = new ScriptedConnection { Connects = connects };
            foreach (string[] reply in replies)
            {
                ScriptedUpdateControl.Next.Replies.Enqueue(reply);
            }
            return new ScriptedUpdateControl();
        }

        [Fact]
        public void UpdateControlRefusesAFailedSendOrAnUnexpectedReply()
        {
            // The subsystem query's reply as words: status 0, the type, then the name.
            string[] found = { "0", "SAT2", "SAT2_1" };
            // A refused connect throws TimeoutException, and an empty reply to the subsystem query
            // throws ArgumentException. After a good query, the start command rejects an empty
            // reply, status -1, and any code other than 020002F000.
            Assert.Throws<TimeoutException>(() => Scripted(false));
            Assert.Throws<ArgumentException>(() => Scripted(true, new string[0]));
            Assert.Throws<ArgumentException>(() => Scripted(true, found, new string[0]).SendStartFirmwareUpdateCommand());
            Assert.Throws<ArgumentException>(() => Scripted(true, found, new[] { "-1" }).SendStartFirmwareUpdateCommand());
            Assert.Throws<ArgumentException>(() => Scripted(true, found, new[] { "0", "020002F0FF" }).SendStartFirmwareUpdateCommand());
        }

        /// <summary>Runs the updater in the package folder while a TFTP client plays the hardware and asks for the files</summary>
        private static int RunUpdate(string folder, string hardware, string[] args, string[] requests, out string[] printed)
        {
            string workingDirectory = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            TFTPServer client = new TFTPServer(16911, hardware);
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(output);
            try
            {
                // Main runs on a pool thread because it blocks until the servers shut down.
                Task<int> update = Task.Run(() => Program.Main(args));
                if (requests.Length > 0)
                {
                    // The hardware asks for the index until the updater's server answers
                    Tftp.WaitFor(() => Tftp.Reply(69, Tftp.Request(1, FirmwareVersion.FirmwareIndexFile), 200) != null);
                }
                foreach (string request in requests)
                {
                    TFTPServerProcess transfer = null;
                    // The handler captures this GetFile's transfer so the loop can wait for it to
                    // close before the next request. It is removed again so that later requests
                    // don't overwrite the captured transfer.
                    TFTPServerTransferEventHandler started = (o, e) => transfer = e.NewProcess;
                    client.TFTPServerTransferEvent += started;
                    client.GetFile("127.0.0.1", 69, request, false, 1, 512);
                    client.TFTPServerTransferEvent -= started;
                    // The updater may stop before its answer to the last request leaves
                    Tftp.WaitFor(() => transfer.CurrState.TransferState.Closed || update.IsCompleted);
                }
                // Main must return within 10 seconds of the last request; empty entries are
                // dropped so only printed messages remain.
                Assert.True(update.Wait(10000));
                printed = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                return update.Result;
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(workingDirectory);
                client.StopListener();
            }
        }

        [Fact]
        public void UpdaterServesThePackageAndReportsEachFileTheEndAndAFailure()
        {
            string folder = NewPackages();
            string hardware = Tftp.NewFolder();
            string[] printed;
            Assert.Equal(0, RunUpdate(folder, hardware, new[] { "DigitalLynxSX1", "1.0" },
                                      new[] { "firmwareindex.txt", "fpga.bin", "boot.bin", "firmware_update_done" }, out printed));
            // Transferring and Updated come once per file in index order; the index and the done
            // request print no line of their own.
            Assert.Equal(new[] { "Hardware connected", "fpga.bin: Transferring", "fpga.bin: Updated", "boot.bin: Transferring", "boot.bin: Updated", "TFTP servers shut down" }, printed);
            foreach (string file in new[] { "firmwareindex.txt", "fpga.bin", "boot.bin" })
            {
                Assert.True(Tftp.Holds(Path.Combine(hardware, file), File.ReadAllBytes(Path.Combine(folder, "v1.0", file))));
            }

            // Here the package is given by its index path. The hardware fetches only the index and
            // then reports failure, so sat.bin, never fetched, shows as Failed and Main returns 1.
            Assert.Equal(1, RunUpdate(folder, Tftp.NewFolder(), new[] { "SAT2_1", Path.Combine(folder, "v2.0", FirmwareVersion.FirmwareIndexFile) },
                                      new[] { "firmwareindex.txt", "firmware_update_failed" }, out printed));
            Assert.Equal(new[] { "Hardware connected", "sat.bin: Failed", "Firmware update failed", "TFTP servers shut down" }, printed);

            // A package for the wrong hardware stops Main before any server starts, so no request
            // is sent and only the mismatch message is printed.
            Assert.Equal(1, RunUpdate(folder, hardware, new[] { "SAT2_1", "1.0" }, new string[0], out printed));
            Assert.Equal(new[] { "The firmware located at: " + Path.Combine(folder, "v1.0") + " is for DigitalLynxSX and SAT2_1 is SAT2" }, printed);
        }
    }
}
