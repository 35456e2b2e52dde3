/*
 * Runs a TFTPServer on port 69 for each local IPv4 address, rooted at the selected version's
 * directory, and turns the client's file requests into progress events. SelectedVersion must be
 * set before StartTFTPServers, because it supplies both the directory and the walk over the
 * expected files. For each transfer event, the new process is polled until it is listening, and
 * then a read request is sorted: one reserved name stops all servers, another reports failure, and
 * any other name moves the walk forward through the version's files. Stopping resets the
 * first-connection flag, reports shutdown and aborts the server threads.
 */
using System.Collections;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TFTPUtil;

namespace TalneRio
{
    /// <summary>
    /// Handles initialization, starting, and stopping individual TFTP servers. 
    /// </summary>
    public class TFTPServerManager
    {
        private FirmwareVersion _selectedVersion;
        /// <summary>
        /// Moves through SelectedVersion.FirmwareFiles in order and only forward. Current throws
        /// InvalidOperationException before the first MoveNext and after the last file, which
        /// SendFileTransferStatus relies on.
        /// </summary>
        private IEnumerator _currentFirmwareFile;
        /// <summary>
        /// Reserved request names that signal completion or failure; they are compared exactly and
        /// case-sensitively.
        /// </summary>
        private const string ServerShutdownFilename = "firmware_update_done";
        private const string FirmwareUpdateFailureFilename = "firmware_update_failed";

        public delegate void TFTPClientConnectedEventHandler();
        public event TFTPClientConnectedEventHandler TFTPClientConnected;

        public delegate void TFTPTransferEventsEventHandler(string fileName, string transferStatus);
        public event TFTPTransferEventsEventHandler TFTPTransferEvents;

        public delegate void TFTPServerShutdownEventHandler();
        public event TFTPServerShutdownEventHandler TFTPServerShutdown;

        public delegate void TFTPServerFirmwareUpdatedFailedEventHandler();
        public event TFTPServerFirmwareUpdatedFailedEventHandler TFTPFirmwareUpdateFailed;

        ArrayList TFTPServers = new ArrayList();
        ArrayList TFTPServerThreads = new ArrayList();
        /// <summary>
        /// Makes TFTPClientConnected fire once per server run; StopTFTPServers sets it back to
        /// true.
        /// </summary>
        bool _isFirstConnection = true;

        public TFTPServerManager()
        {
        }

        public FirmwareVersion SelectedVersion
        {
            get { return _selectedVersion; }
            set
            {
                _selectedVersion = value;
                // Setting a version restarts the file walk from the first file, so the value must
                // not be null.
                _currentFirmwareFile = _selectedVersion.FirmwareFiles.GetEnumerator();
            }
        }

        public void TFTPEventListener(object sender, TFTPServerEventArgs e)
        {
        }

        public void TFTPServerListener(object sender, TFTPServerTransferEventArgs e)
        {
            TFTPServerProcess myTFTPServerProcess = e.NewProcess;
            if (_isFirstConnection)
            {
                if (TFTPClientConnected != null)
                {
                    TFTPClientConnected();
                }
                _isFirstConnection = false;
            }

            // Polls up to six times, 100 ms apart, until the new process has state and is
            // listening. Once it does, the request is handled and setting i to 10 ends the loop
            // after one more sleep. If it never becomes ready, the event is dropped after about
            // 600 ms.
            for (int i = 0; i <= 5; i++)
            {
                if (myTFTPServerProcess.CurrState != null && myTFTPServerProcess.IsListening)
                {
                    TFTPTransferState transfer = myTFTPServerProcess.CurrState.TransferState;
                    // Only read requests are acted on, but any ready transfer still ends the
                    // polling.
                    if (transfer.TransferType == TFTPTransferState.TransferTypes.tftpReadFile)
                    {
                        if (transfer.Filename.Equals(ServerShutdownFilename))
                        {
                            StopTFTPServers();
                        }
                        else if (transfer.Filename.Equals(FirmwareUpdateFailureFilename))
                        {
                            OnFirmwareUpdateFailure();
                        }
                        else
                        {
                            SendFileTransferStatus(transfer.Filename);
                        }
                    }
                    i = 10;
                }

                Thread.Sleep(100);
            }
        }

        private void StartTFTPServerThread(TFTPServer tftp)
        {
            // Each listener blocks on its own background thread, so the process can exit without
            // stopping it. The thread is recorded so StopTFTPServers can abort it.
            Thread TFTPServerThread = new Thread(tftp.StartListener);
            TFTPServerThread.Name = "TFTP Server Thread";
            TFTPServerThread.IsBackground = true;
            TFTPServerThreads.Add(TFTPServerThread);
            TFTPServerThread.Start();
        }

        private void OnFirmwareUpdateFailure()
        {
            // Marks the current file and every remaining file as Failed before raising the failure
            // event. Stopping the servers then reports nothing more, because the walk is already
            // exhausted.
            SendFileTransferStatus(FirmwareUpdateFailureFilename);
            if (TFTPFirmwareUpdateFailed != null)
            {
                TFTPFirmwareUpdateFailed();
            }
            StopTFTPServers();
        }

        /// <summary>
        /// Stops any existing listeners. 
        /// </summary>
        private void StopTFTPServers()
        {
            foreach (TFTPServer tftp in TFTPServers)
            {
                tftp.StopListener();
            }
            // Reset before the events are raised so that a later run fires TFTPClientConnected
            // again.
            _isFirstConnection = true;
            // Reports the current file as Updated and any files never requested as Skipped, since
            // the shutdown name differs from the firmware file names.
            SendFileTransferStatus(ServerShutdownFilename);
            if (TFTPServerShutdown != null)
            {
                TFTPServerShutdown();
            }
            // Threads are aborted after the listeners are told to stop and shutdown is reported. The
            // lists are emptied first, as the calling thread may be one of those aborted.
            object[] tftpThreads = TFTPServerThreads.ToArray();
            TFTPServers.Clear();
            TFTPServerThreads.Clear();
            foreach (Thread tftpThread in tftpThreads)
            {
                if (tftpThread != null)
                {
                    tftpThread.Abort();
                }
            }

        }

        /// <summary>
        /// Loop to start TFTP listener(s) on this host and wait for event(s).
        /// </summary>
        public void StartTFTPServers()
        {
            IPHostEntry ip;
            try
            {
                // Resolves this host's own addresses; each IPv4 address gets its own server rooted
                // at the selected version's directory.
                ip = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress localIP in ip.AddressList)
                {
                    if (localIP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string[] eventLogs = { "Windows Event", "TFTPUtil" };
                        var newServer = new TFTPServer(69, _selectedVersion.FirmwareDirectory, "Info", "Info", "Read Only", true, true,
                                                                 1, 10, eventLogs, "", localIP);
                        newServer.TFTPServerEvent += TFTPEventListener;
                        newServer.TFTPServerTransferEvent += TFTPServerListener;
                        TFTPServers.Add(newServer);
                        StartTFTPServerThread(newServer);
                    }
                }
            }
            catch (Exception)
            {
                // A failure on any address stops and aborts the servers started so far, and then
                // the original exception is rethrown.
                StopTFTPServers();
                throw;
            }
        }

        private void SendFileTransferStatus(string filename)
        {
            // Requests for the manifest itself are not firmware files and leave the walk
            // unchanged.
            if (filename.Equals(FirmwareVersion.FirmwareIndexFile))
            {
                return;
            }
            FirmwareFile fwFile;
            try
            {
                fwFile = (FirmwareFile)_currentFirmwareFile.Current;
                // A repeated request for the current file is a retry and keeps the walk where it is.
                if (filename.Equals(fwFile.FileName))
                {
                    return;
                }
                // A request for a different name means the current file finished, so it is
                // reported Updated, or Failed when the failure name arrived.
                if (TFTPTransferEvents != null)
                {
                    if (filename.Equals(FirmwareUpdateFailureFilename))
                    {
                        TFTPTransferEvents(fwFile.FileName, "Failed");
                    }
                    else
                    {
                        TFTPTransferEvents(fwFile.FileName, "Updated");
                    }
                }
            } catch (InvalidOperationException)
            {
                // last file finished transferring, continue to transferring next file
            }

            // Moves forward to the requested file, reporting each file passed over as Skipped
            // (Failed for the failure name) and the requested one as Transferring. With files A, B
            // and C and the walk at A, a request for C gives A Updated, B Skipped and C
            // Transferring. A name that matches no remaining file exhausts the walk.
            while (_currentFirmwareFile.MoveNext())
            {
                fwFile = (FirmwareFile)_currentFirmwareFile.Current;
                if (!filename.Equals(fwFile.FileName))
                {
                    if (filename.Equals(FirmwareUpdateFailureFilename))
                    {
                        TFTPTransferEvents(fwFile.FileName, "Failed");
                    }
                    else if (TFTPTransferEvents != null)
                    {
                        TFTPTransferEvents(fwFile.FileName, "Skipped");
                    }
                }
                else
                {
                    if (TFTPTransferEvents != null)
                    {
                        TFTPTransferEvents(fwFile.FileName, "Transferring");
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Event-handler entry points: the version must be selected before the start event arrives.
        /// </summary>
        public void OnFirmwareVersionSelected(FirmwareVersion selectedVersion)
        {
            SelectedVersion = selectedVersion;
        }

        public void OnStartServerEvent(object sender, EventArgs e)
        {
            StartTFTPServers();
        }
    }
}
