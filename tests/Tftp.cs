using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TFTPUtil;
using Xunit;

// Servers share loopback ports and the working directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts servers as a caller of the library does, and plays the far side of a transfer with a raw UDP socket.
    /// </summary>
    public static class Tftp
    {
        public static TFTPServer Start(int port, string folder, string access)
        {
            TFTPServer server = new TFTPServer(port, folder, "Info", "Info", access, true, true, 1, 1,
                                               new string[] { "Windows Event", "TFTPUtil" }, "");
            Listen(server);
            return server;
        }

        public static Thread Listen(TFTPServer server)
        {
            Thread thread = new Thread(server.StartListener);
            thread.IsBackground = true;
            thread.Start();
            WaitFor(() => server.IsListening);
            return thread;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] NewFile(string path, int length)
        {
            byte[] data = new byte[length];
            new Random(path.GetHashCode()).NextBytes(data);
            File.WriteAllBytes(path, data);
            return data;
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            bool met;
            while (!(met = condition()) && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.True(met);
        }

        /// <summary>True once the file holds exactly these bytes; a file still open for writing is not read</summary>
        public static bool Holds(string path, byte[] expected)
        {
            try
            {
                return File.Exists(path) && Convert.ToBase64String(File.ReadAllBytes(path)) == Convert.ToBase64String(expected);
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>A request: opcode, file name, mode "octet", then option names and values</summary>
        public static byte[] Request(int opcode, string filename, params string[] options)
        {
            string text = filename + "\0octet\0";
            foreach (string option in options)
            {
                text += option + "\0";
            }
            byte[] request = Encoding.ASCII.GetBytes("\0\0" + text);
            request[1] = (byte)opcode;
            return request;
        }

        public static byte[] Packet(int opcode, int block, byte[] data)
        {
            byte[] packet = new byte[data.Length + 4];
            packet[1] = (byte)opcode;
            packet[2] = (byte)(block >> 8);
            packet[3] = (byte)block;
            data.CopyTo(packet, 4);
            return packet;
        }

        /// <summary>The far side of one transfer; the first reply tells it the transfer's own port</summary>
        public class Peer : IDisposable
        {
            private UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private IPEndPoint remote;

            public Peer(int port, int timeoutMilliseconds = 3000)
            {
                remote = new IPEndPoint(IPAddress.Loopback, port);
                udp.Client.ReceiveTimeout = timeoutMilliseconds;
            }

            public void Send(byte[] packet)
            {
                udp.Send(packet, packet.Length, remote);
            }

            /// <summary>The next packet, or null when none comes in time</summary>
            public byte[] Receive()
            {
                try
                {
                    return udp.Receive(ref remote);
                }
                catch (SocketException)
                {
                    return null;
                }
            }

            public void Dispose()
            {
                udp.Close();
            }
        }

        /// <summary>Reads a file with a read request; Oack gets the option acknowledgement, if one came</summary>
        public static byte[] Read(int port, string filename, int blockSize, out string oack, params string[] options)
        {
            MemoryStream file = new MemoryStream();
            oack = null;
            using (Peer peer = new Peer(port))
            {
                peer.Send(Request(1, filename, options));
                int expected = 1;
                while (true)
                {
                    byte[] packet = peer.Receive();
                    Assert.NotNull(packet);
                    Assert.True(packet[1] != 5, System.Text.Encoding.ASCII.GetString(packet));
                    if (packet[1] == 6)
                    {
                        oack = Encoding.ASCII.GetString(packet, 2, packet.Length - 2);
                        peer.Send(Packet(4, 0, new byte[0]));
                    }
                    else if (packet[2] * 256 + packet[3] == expected)
                    {
                        file.Write(packet, 4, packet.Length - 4);
                        peer.Send(Packet(4, expected++, new byte[0]));
                        if (packet.Length - 4 < blockSize)
                        {
                            return file.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>Writes a file with a write request in blocks of 512 bytes and returns the last reply</summary>
        public static byte[] Write(int port, string filename, byte[] data)
        {
            using (Peer peer = new Peer(port))
            {
                peer.Send(Request(2, filename));
                byte[] reply = peer.Receive();
                for (int block = 1; reply != null && reply[1] == 4 && (block - 1) * 512 <= data.Length; block++)
                {
                    int offset = (block - 1) * 512;
                    byte[] chunk = new byte[Math.Min(512, data.Length - offset)];
                    Array.Copy(data, offset, chunk, 0, chunk.Length);
                    peer.Send(Packet(3, block, chunk));
                    reply = peer.Receive();
                }
                return reply;
            }
        }

        /// <summary>The reply to one packet sent to the server's port</summary>
        public static byte[] Reply(int port, byte[] packet, int timeoutMilliseconds = 3000)
        {
            using (Peer peer = new Peer(port, timeoutMilliseconds))
            {
                peer.Send(packet);
                return peer.Receive();
            }
        }
    }
}
