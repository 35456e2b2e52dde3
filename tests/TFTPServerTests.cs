/*
 * Each test starts its own TFTPServer on a distinct port from 16901 to 16910 over a fresh folder.
 * It drives the server over loopback with raw packets, or with a second TFTPServer acting as
 * client, and stops every listener in finally so a failed assertion still frees its port. The byte
 * arrays follow the TFTP packet layout: a two-byte opcode (1 read, 2 write, 3 data, 4 ACK, 5
 * error) and then a two-byte block number or error code. Results that other threads produce, such
 * as written files or raised events, are polled rather than checked at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TFTPUtil;
using Xunit;

namespace Tests
{
    public class TFTPServerTests
    {
        [Fact]
        public void ReadRequestReturnsTheFileWithAndWithoutOptions()
        {
            string folder = Tftp.NewFolder();
            byte[] data = Tftp.NewFile(Path.Combine(folder, "a.bin"), 3000);
            TFTPServer server = Tftp.Start(16901, folder, "Read Only");
            try
            {
                string oack;
                // Without options no OACK arrives, and the 3000 bytes go out at 512 as five full
                // blocks and a 440-byte sixth.
                Assert.Equal(data, Tftp.Read(16901, "a.bin", 512, out oack));
                Assert.Null(oack);

                // The OACK echoes blksize and timeout and replaces the client's tsize of 0 with
                // the real length, 3000, which is known before the first block. At 1024 the file
                // travels as blocks of 1024, 1024 and 952 bytes.
                Assert.Equal(data, Tftp.Read(16901, "a.bin", 1024, out oack, "blksize", "1024", "tsize", "0", "timeout", "3"));
                Assert.Equal("blksize\01024\0tsize\03000\0timeout\03\0", oack);
            }
            finally
            {
                server.StopListener();
            }
        }

        [Fact]
        public void WriteRequestStoresTheFileAndReplacesOneOnlyWithOverwrite()
        {
            string folder = Tftp.NewFolder();
            byte[] first = Tftp.NewFile(Path.Combine(Tftp.NewFolder(), "x"), 1300);
            byte[] second = Tftp.NewFile(Path.Combine(Tftp.NewFolder(), "x"), 1024);
            TFTPServer server = Tftp.Start(16902, folder, "Read and Write");
            TFTPServer overwriting = null;
            try
            {
                // At 512, the 1300 bytes take two full blocks and a 276-byte third; that short
                // block ends the write, so the final ACK is for block 3.
                Assert.Equal(new byte[] { 0, 4, 0, 3 }, Tftp.Write(16902, "up.bin", first));
                Tftp.WaitFor(() => Tftp.Holds(Path.Combine(folder, "up.bin"), first));

                // Under Read and Write an existing file is not replaced, so the second upload gets
                // an error packet and the first contents stay.
                Assert.Equal(5, Tftp.Write(16902, "up.bin", second)[1]);
                Assert.True(Tftp.Holds(Path.Combine(folder, "up.bin"), first));
                server.StopListener();

                overwriting = Tftp.Start(16903, folder, "Read and Overwrite");
                // 1024 bytes is exactly two blocks, so the upload ends with an empty third block,
                // again acknowledged as block 3. The shorter file then fully replaces the longer
                // one.
                Assert.Equal(new byte[] { 0, 4, 0, 3 }, Tftp.Write(16903, "up.bin", second));
                Tftp.WaitFor(() => Tftp.Holds(Path.Combine(folder, "up.bin"), second));

                // A data packet too short for its header is dropped and the transfer goes on
                using (Tftp.Peer peer = new Tftp.Peer(16903))
                {
                    peer.Send(Tftp.Request(2, "short.bin"));
                    // ACK of block 0 accepts the write request.
                    Assert.Equal(new byte[] { 0, 4, 0, 0 }, peer.Receive());
                    peer.Send(new byte[] { 0, 3, 0 });
                    // One byte is shorter than 512, so block 1 is also the last block.
                    peer.Send(Tftp.Packet(3, 1, new byte[] { 7 }));
                    Assert.Equal(new byte[] { 0, 4, 0, 1 }, peer.Receive());
                }
            }
            finally
            {
                server.StopListener();
                if (overwriting != null)
                    overwriting.StopListener();
            }
        }

        [Fact]
        public void RefusesWhatTheSettingsRefuse()
        {
            string folder = Tftp.NewFolder();
            Tftp.NewFile(Path.Combine(folder, "a.bin"), 100);
            TFTPServer closed = Tftp.Start(16904, folder, "No Access");
            TFTPServer server = Tftp.Start(16905, folder, "Read Only");
            try
            {
                // Access violation, for a read with no access and for a write to a read only folder
                Assert.Equal(new byte[] { 0, 5, 0, 2 }, Tftp.Reply(16904, Tftp.Request(1, "a.bin")).Take(4));
                // Take(4) keeps only the opcode and the error code, so the error's message text is
                // not checked.
                Assert.Equal(new byte[] { 0, 5, 0, 2 }, Tftp.Reply(16905, Tftp.Request(2, "b.bin")).Take(4));
                // A name outside the folder gets the unknown error
                Assert.Equal(new byte[] { 0, 5, 0, 0 }, Tftp.Reply(16905, Tftp.Request(1, "../a.bin")).Take(4));
                // An unknown opcode is an illegal operation
                Assert.Equal(new byte[] { 0, 5, 0, 4 }, Tftp.Reply(16905, Tftp.Packet(9, 0, new byte[0])).Take(4));
                // A request without its mode gets the unknown error, and so does one with a mode unknown; an error
                // the client sends back to that transfer is reported
                Assert.Equal(new byte[] { 0, 5, 0, 0 }, Tftp.Reply(16905, Encoding.ASCII.GetBytes("\0\u0001a.bin\0")).Take(4));
                bool reported = false;
                // Events are raised on the server's threads, so the test polls reported instead of
                // reading it right after sending.
                server.TFTPServerEvent += (o, e) => reported |= e.EventString.StartsWith("Received TFTP error message \"no mode\"");
                using (Tftp.Peer peer = new Tftp.Peer(16905))
                {
                    // This request has a mode, but mail is refused the same way; the peer then
                    // sends an error packet of its own, code 0, back to that transfer.
                    peer.Send(Encoding.ASCII.GetBytes("\0\u0001a.bin\0mail\0"));
                    Assert.Equal(new byte[] { 0, 5, 0, 0 }, peer.Receive().Take(4));
                    peer.Send(Tftp.Packet(5, 0, Encoding.ASCII.GetBytes("no mode\0")));
                    Tftp.WaitFor(() => reported);
                }

                server.BlockedIPs = "127.0.0.2;127.0.0.1";
                Assert.Null(Tftp.Reply(16905, Tftp.Request(1, "a.bin"), 1500));
            }
            finally
            {
                closed.StopListener();
                server.StopListener();
            }
        }

        [Fact]
        public void GetFileAndPutFileMoveTheBytesToAndFromAnotherServer()
        {
            string folder = Tftp.NewFolder();
            string clientFolder = Tftp.NewFolder();
            byte[] served = Tftp.NewFile(Path.Combine(folder, "a.bin"), 2000);
            byte[] sent = Tftp.NewFile(Path.Combine(clientFolder, "up.bin"), 1500);
            TFTPServer server = Tftp.Start(16906, folder, "Read and Write");
            // A TFTPServer also acts as client. GetFile stores into the client's folder, while
            // PutFile takes a full local path and the server stores the file under its bare name,
            // up.bin.
            TFTPServer client = new TFTPServer(16907, clientFolder);
            try
            {
                client.GetFile("localhost", 16906, "a.bin", false, 1, 512);
                Tftp.WaitFor(() => Tftp.Holds(Path.Combine(clientFolder, "a.bin"), served));

                client.PutFile("127.0.0.1", 16906, clientFolder + "\\up.bin", false, 1, 512);
                Tftp.WaitFor(() => Tftp.Holds(Path.Combine(folder, "up.bin"), sent));
            }
            finally
            {
                client.StopListener();
                server.StopListener();
            }
        }

        [Fact]
        public void RaisesServerEventsAtTheirLevelAndOneTransferEventPerTransfer()
        {
            string folder = Tftp.NewFolder();
            Tftp.NewFile(Path.Combine(folder, "a.bin"), 2000);
            TFTPServer server = new TFTPServer(16908, folder);
            List<string> messages = new List<string>();
            List<TFTPServerProcess> transfers = new List<TFTPServerProcess>();
            // The server raises events from its own threads, so the message list is locked on both
            // sides.
            server.TFTPServerEvent += (o, e) => { lock (messages) messages.Add(e.EventString); };
            server.TFTPServerTransferEvent += (o, e) => transfers.Add(e.NewProcess);
            Tftp.Listen(server);
            try
            {
                string oack;
                Tftp.Read(16908, "a.bin", 512, out oack);
                Tftp.WaitFor(() => { lock (messages) return messages.Exists(m => m.StartsWith("Successfully sent file a.bin (2000 bytes) to 127.0.0.1")); });
                lock (messages)
                {
                    Assert.Contains("Listening for requests on IP address 127.0.0.1 port 16908", messages);
                    // At the default event level, Verbose messages such as this one are not
                    // raised; setting SendEventLevel to Verbose makes the next read raise them.
                    Assert.DoesNotContain("Waiting for datagram...", messages);
                }
                // Each read raises exactly one transfer event, so two reads give a count of 2.
                Tftp.WaitFor(() => transfers.Count == 1);
                Assert.Equal("a.bin", transfers[0].CurrState.Filename);

                server.SendEventLevel = "Verbose";
                Tftp.Read(16908, "a.bin", 512, out oack);
                Tftp.WaitFor(() => { lock (messages) return messages.Contains("Waiting for datagram..."); });
                Tftp.WaitFor(() => transfers.Count == 2);
            }
            finally
            {
                server.StopListener();
            }
        }

        [Fact]
        public void LogsToTheChosenMethodAtTheLoggingLevel()
        {
            string folder = Tftp.NewFolder();
            string text = Path.Combine(Tftp.NewFolder(), "log.txt");
            string xml = Path.Combine(Tftp.NewFolder(), "log.xml");
            Tftp.NewFile(Path.Combine(folder, "a.bin"), 700);
            // The text log gets Verbose lines but no Debug ones. Each line is time stamp, level
            // name and message, which is why the checks look for the level name followed by the
            // message.
            TFTPServer server = new TFTPServer(16909, folder, "Verbose", "Info", "Read Only", true, true, 1, 1,
                                               new string[] { "Text File", text }, "");
            bool sent = false;
            server.TFTPServerEvent += (o, e) => sent |= e.EventString.StartsWith("Successfully sent file a.bin");
            Tftp.Listen(server);
            string oack;
            Tftp.Read(16909, "a.bin", 512, out oack);
            Tftp.WaitFor(() => sent);
            // Changing LoggingMethod while listening sends later messages to the XML file as event
            // elements, here Stopped Listening from StopListener.
            server.LoggingMethod = new string[] { "XML File", xml };
            server.StopListener();

            Assert.Contains("Info Listening for requests on IP address 127.0.0.1 port 16909", File.ReadAllText(text));
            Assert.Contains("Info Successfully sent file a.bin (700 bytes)", File.ReadAllText(text));
            Assert.Contains("Verbose Waiting for datagram...", File.ReadAllText(text));
            Assert.DoesNotContain(" Debug ", File.ReadAllText(text));
            Assert.Matches("<event time=\"[^\"]+\" level=\"Info\">Stopped Listening</event>", File.ReadAllText(xml));
        }

        [Fact]
        public void TimerDropsFinishedAndStalledTransfersAndStopListenerEndsListening()
        {
            string folder = Tftp.NewFolder();
            Tftp.NewFile(Path.Combine(folder, "a.bin"), 700);
            // Logs go to the Windows event log under the source TFTPUtil.
            TFTPServer server = new TFTPServer(16910, folder, "Info", "Info", "Read and Write", true, true, 1, 1,
                                               new string[] { "Windows Event", "TFTPUtil" }, "");
            Thread thread = Tftp.Listen(server);
            try
            {
                string oack;
                Tftp.Read(16910, "a.bin", 512, out oack);
                using (Tftp.Peer stalled = new Tftp.Peer(16910))
                {
                    // A write that is acknowledged with block 0 but never gets data stalls. The
                    // timer drops it along with the finished read, so the session count falls to
                    // zero.
                    stalled.Send(Tftp.Request(2, "never.bin"));
                    Assert.Equal(new byte[] { 0, 4, 0, 0 }, stalled.Receive());
                    Assert.True(server.NumberSessions >= 1);
                    Tftp.WaitFor(() => server.NumberSessions == 0);
                }
            }
            finally
            {
                server.StopListener();
            }
            // StopListener ends listening and lets the listening thread return, here within 5
            // seconds.
            Assert.False(server.IsListening);
            Assert.True(thread.Join(5000));
        }
    }
}
