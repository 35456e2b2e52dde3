/*
 * Runs one firmware update from the command line. Main either prints the packages it finds plus a
 * usage line, or it does the update. For an update it resolves the package, checks it against the
 * subsystem through FirmwareUpdateControl and starts the TFTP servers through TFTPServerManager.
 * It then tells the hardware to begin and blocks until the servers report that they have shut
 * down. The exit code is 0 on success or on a bare listing, 2 on a wrong argument count, and 1 on
 * a reported failure or any exception.
 */
using System;
using System.Linq;
using System.Threading;
using FirmwareUpdater;

namespace TalneRio
{
    /// <summary>
    /// Starts the firmware updater: with no arguments it lists the firmware packages in the working directory, with a
    /// hardware subsystem and a package it updates that subsystem.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            FirmwareVersionsManager versionsManager = new FirmwareVersionsManager();
            // With no arguments the listing exits 0; with one, three or more arguments it exits 2.
            if (args.Length != 2)
            {
                foreach (FirmwareVersion version in versionsManager.AvailableFirmwareVersions)
                {
                    Console.WriteLine(version.Version + "\t" + version.HardwareType + "\t" + version.FirmwareDescription + "\t" +
                                      version.FirmwareDirectory + "\t" + version.FirmwareFiles.Count + " files");
                }
                Console.WriteLine("Usage: TalneRio.exe SUBSYSTEM VERSION|PATH-TO-" + FirmwareVersion.FirmwareIndexFile);
                return args.Length == 0 ? 0 : 2;
            }

            try
            {
                // The package is a listed version, or else the path of its index file
                FirmwareVersion package = versionsManager.AvailableFirmwareVersions.FirstOrDefault(version => version.Version == args[1]) ??
                                          FirmwareVersionsManager.GetFirmwareVersionFromFile(args[1]);
                if (package == null)
                {
                    throw new ArgumentException("The firmware at " + args[1] + " lists no usable files.");
                }

                // A package built for another hardware type makes StartFirmwareUpdate throw
                // ArgumentException. For example, SAT2_1 with version 1.0 prints the mismatch and
                // exits 1 before any server starts.
                FirmwareUpdateControl updateControl = new FirmwareUpdateControl(args[0]);
                updateControl.StartFirmwareUpdate(package);

                TFTPServerManager serverManager = new TFTPServerManager();
                bool failed = false;
                // Main blocks on this event until the shutdown handler sets it, so failed is read
                // only after the servers stop.
                ManualResetEvent shutdown = new ManualResetEvent(false);
                serverManager.OnFirmwareVersionSelected(package);
                // The handlers are attached before OnStartServerEvent and before the start
                // command, so events from the hardware's first requests reach them.
                serverManager.TFTPClientConnected += () => Console.WriteLine("Hardware connected");
                serverManager.TFTPTransferEvents += (fileName, transferStatus) => Console.WriteLine(fileName + ": " + transferStatus);
                serverManager.TFTPFirmwareUpdateFailed += () => { failed = true; Console.WriteLine("Firmware update failed"); };
                serverManager.TFTPServerShutdown += () => { Console.WriteLine("TFTP servers shut down"); shutdown.Set(); };
                serverManager.OnStartServerEvent(null, EventArgs.Empty);
                updateControl.SendStartFirmwareUpdateCommand();
                shutdown.WaitOne();
                return failed ? 1 : 0;
            }
            catch (Exception e)
            {
                // Every failure before the wait ends here with only its message and exit code 1,
                // including a package path that loads as null.
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
