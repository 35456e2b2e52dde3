using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using NSpring.Logging;

namespace TFTPUtil
{
	/// <summary>
	///		Summary description for TFTPServer.
	///	</summary>
	public class TFTPServer
	{
		/// <summary>
		/// Upper bound for one received datagram; a longer datagram fails the receive call and the
		/// loop logs it and waits for the next.
		/// </summary>
		private const int MaxRecvSize = 65468;
		
		/// <summary>
		/// Holds the second element returned by LoggingMethod; it starts as the assembly name
		/// because the default logger is built with that name as its source.
		/// </summary>
		private string LoggingMethodOptions = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
		private int ResendInterval = 1;
		private int Timeout = 10;
		private bool Loop;

		public bool AllowOptions = true;
		public bool AllowRRQ = true;
		public bool AllowWRQ;
		public bool AllowWRQOverwrite;

		private int ListenerPort = 69;

		public bool RRQWRQStateCheck = true;

		private System.Net.IPEndPoint myEndpoint;

		private System.Net.Sockets.Socket mySocket;

		/// <summary>
		/// Holds every live transfer; all reads and writes go through CurrStatesLock because the
		/// one-second timer callback removes entries from another thread.
		/// </summary>
		private List<TFTPServerProcessContainer> CurrStates = new List<TFTPServerProcessContainer>(10);
		private System.Threading.Timer CheckTimer;

		private string FullPath = System.IO.Directory.GetCurrentDirectory();
		private readonly object CurrStatesLock = new object();
		private Level EventLevel = Level.Info;
		private Level LogLevel = Level.Info;

		private class TFTPServerProcessContainer
		{
			public System.Threading.Thread thread;
			public TFTPServerProcess process;
			public System.Threading.ThreadStart threadStart;

			public TFTPServerProcessContainer(ref System.Threading.Thread thread_, ref System.Threading.ThreadStart threadStart_, ref TFTPServerProcess process_)
			{
				this.thread = thread_;
				this.process = process_;
				this.threadStart = threadStart_;
			}

			/// <summary>Runs the transfer's StartListener on a background thread</summary>
			public TFTPServerProcessContainer(TFTPServerProcess process_)
			{
				this.process = process_;
				this.threadStart = new System.Threading.ThreadStart(process_.StartListener);
				this.thread = new System.Threading.Thread(this.threadStart);
				this.thread.IsBackground = true;
				this.thread.Start();
			}
		}

		/// <summary>TFTPServerProcess delegate</summary>
		public delegate void TFTPServerProcessHandler(object o, TFTPServerProcessEventArgs e);

		private NSpring.Logging.Logger logger = new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
		private bool ClientMode;
		private string ClientHost;
		private System.Net.IPAddress[] BadIPs;
		
		/// <summary>Server event delegate</summary>
		public event TFTPServerEventHandler TFTPServerEvent;
		
		/// <summary>Transfer event delegate</summary>
		public event TFTPServerTransferEventHandler TFTPServerTransferEvent;

		/// <summary>Default constructor for TFTP Server</summary>
		public TFTPServer()
		{
			// SetIPAddr must run before anything reads myEndpoint, otherwise ToString below throws
			// on null.
			SetIPAddr(); // Set IPAddr and myEndPoint
			AddMsg(Level.Verbose, myEndpoint.ToString());
		}
		
		/// <summary>Constructor for TFTP Server, which accepts the path to serve files from</summary>
		public TFTPServer(string FilePath)
		{
			// A path that does not exist is ignored silently and the current working directory
			// stays in use.
			if (System.IO.Directory.Exists(FilePath))
			{
				this.FullPath = FilePath;
			}
			SetIPAddr(); // Set IPAddr and myEndPoint
			AddMsg(Level.Verbose, myEndpoint.ToString());
		}
		
		/// <summary>Constructor for TFTP Server which accepts a port number to listen on</summary>
		public TFTPServer(int UDP_Port)
		{
			this.ListenerPort = UDP_Port;
			SetIPAddr(); // Set IPAddr and myEndPoint
		}
		
		/// <summary>Constructor for TFTP Server which accepts an IP address to listen on</summary>
		public TFTPServer(IPAddress IPAddr)
		{
			SetIPAddr(IPAddr); // Set IPAddr and myEndPoint
		}
		
		/// <summary>Constructor for TFTP Server which accepts a port number and IP address to listen on</summary>
		public TFTPServer(int UDP_Port, IPAddress IPAddr)
		{
			this.ListenerPort = UDP_Port;
			SetIPAddr(IPAddr); // Set IPAddr and myEndPoint
		}
		
		/// <summary>Constructor for TFTP Server which accepts a port number and the path to serve files from</summary>
		public TFTPServer(int UDP_Port, string FilePath)
		{
			this.ListenerPort = UDP_Port;
			if (System.IO.Directory.Exists(FilePath))
			{
				this.FullPath = FilePath;
			}
			SetIPAddr(); // Set IPAddr and myEndPoint
			AddMsg(Level.Verbose, myEndpoint.ToString());
		}

		/// <summary>Constructor for TFTP Server which accepts a port number, the path to serve files from, and the IP address to listen on</summary>
		public TFTPServer(int UDP_Port, IPAddress IPAddr, string FilePath)
		{
			this.ListenerPort = UDP_Port;
			if (System.IO.Directory.Exists(FilePath))
			{
				this.FullPath = FilePath;
			}
			SetIPAddr(IPAddr); // Set IPAddr and myEndPoint
		}
		
		/// <summary>Constructor for TFTP Server which accepts several parameters for configuration</summary>
		public TFTPServer(int UDP_Port, string FilePath, string LoggingLevel, string DisplayLevel, string FileAccess, bool AllowTFTPOptions, bool CheckReadWriteState, int ResendInterval, int TimeoutInterval, string[] LoggingMethodInfo, string IPs)
		{
			// The port is set first because ListenerPortNumber calls SetIPAddr, and the explicit
			// SetIPAddr on the next line then rebuilds the endpoint with that port.
			ListenerPortNumber = UDP_Port;
			SetIPAddr(); // Set IPAddr and myEndPoint
			Path = FilePath;
			this.LoggingLevel = LoggingLevel;
			SendEventLevel = DisplayLevel;
			AllowOptions = AllowTFTPOptions;
			this.FileAccess(FileAccess);
			RRQWRQStateCheck = CheckReadWriteState;
			ResendIntervalSeconds = ResendInterval;
			TimeoutSeconds = TimeoutInterval;
			// The logger is rebuilt here so LoggingMethod below closes and replaces a fresh
			// instance; LoggingMethod gives the new logger the LoggingLevel set above.
			logger = new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
			this.LoggingMethod = LoggingMethodInfo;
			// Blocked addresses must not be null here, because the BlockedIPs setter splits the
			// string without a null check.
			BlockedIPs = IPs;
		}

		/// <summary>Constructor for TFTP Server which accepts several parameters for configuration</summary>
		public TFTPServer(int UDP_Port, string FilePath, string LoggingLevel, string DisplayLevel, string FileAccess, bool AllowTFTPOptions, bool CheckReadWriteState, int ResendInterval, int TimeoutInterval, string[] LoggingMethodInfo, string IPs, IPAddress IPAddr)
		{
			ListenerPortNumber = UDP_Port;
			SetIPAddr(IPAddr); // Set IPAddr and myEndPoint
			Path = FilePath;
			this.LoggingLevel = LoggingLevel;
			SendEventLevel = DisplayLevel;
			AllowOptions = AllowTFTPOptions;
			this.FileAccess(FileAccess);
			RRQWRQStateCheck = CheckReadWriteState;
			ResendIntervalSeconds = ResendInterval;
			TimeoutSeconds = TimeoutInterval;
			logger = new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
			this.LoggingMethod = LoggingMethodInfo;
			BlockedIPs = IPs;
		}

		/// <summary>
		/// The finalizer only stops receiving; the socket itself is closed by StopListener.
		/// </summary>
		~TFTPServer()
		{
			if (CheckTimer != null)
				CheckTimer.Dispose();
			try
			{
				if (mySocket != null)
					mySocket.Shutdown(SocketShutdown.Receive);
			}
			catch(System.ObjectDisposedException) {}
			catch(SocketException) {}
			// CurrStates is cleared here without CurrStatesLock; the timer has already been
			// disposed at this point.
			CurrStates.Clear();
			if (logger != null) logger.Close();
		}

		/// <summary>If the Server status is Listening, it will set the status to NotListening and will Shutdown the Socket, close specially created transfer Sockets, Clear the queue of transfers, and Interupt any threads handling transfers</summary>
		public void StopListener()
		{
			this.AddMsg(Level.Verbose, "Stopping Listening...");
			// Clearing Loop first lets StartReceive tell a receive failure caused by closing the
			// socket from a real error, and then exit.
			this.Loop = false;
			if (CheckTimer != null)
				CheckTimer.Dispose();
			try
			{
				if (mySocket != null)
				{
					// Closing the socket makes the blocking ReceiveFrom in StartReceive throw,
					// which ends the receive loop.
					try{mySocket.Shutdown(SocketShutdown.Both);}catch(SocketException){}
					mySocket.Close();
				}
			}
			catch(ObjectDisposedException e)
			{
				this.AddMsg(Level.Verbose, "Caught socket object disposed exception");
				this.AddMsg(Level.Debug, "Socket exception: " + e.Message);
			}
			lock (this.CurrStatesLock)
			{
				// Each transfer is stopped and closed under the lock so the timer cannot remove
				// entries in the middle of this loop.
				for (int ii = 0; ii < this.CurrStates.Count; ii++)
				{
					this.CurrStates[ii].process.StopListener();
					this.CurrStates[ii].process.MyClose();
				}
				this.CurrStates.Clear();
			}
			this.AddMsg(Level.Info, "Stopped Listening");
			logger.Close();
		}

		/// <summary>The server listens for requests, and handles them by subsequent creation of TFTP Server Transfers</summary>
		public void StartListener()
		{
			// StartListener blocks the calling thread in StartReceive until StopListener clears
			// Loop.
			try
			{
				// A logger that cannot be opened is ignored; AddMsg then skips the log and only
				// raises events.
				try{logger.Open();}catch{}
				this.AddMsg(Level.Verbose, "Creating Socket");
				mySocket = new System.Net.Sockets.Socket(myEndpoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				this.AddMsg(Level.Verbose, "Binding Socket");
				mySocket.Bind(myEndpoint);
				this.StartCheckTimer();
				this.Loop = true;
				this.AddMsg(Level.Verbose, "Starting to Listen");
				this.AddMsg(Level.Info, "Listening for requests on IP address " + myEndpoint.Address.ToString() + " port " + myEndpoint.Port.ToString());
				StartReceive();
			}
			catch (SocketException se)
			{
				Loop = false;
				// Socket error 10048 means the address is already in use, so another process holds
				// this port.
				if (se.ErrorCode == 10048)
				{
					this.AddMsg(Level.Exception, "Unable to start listening on " + myEndpoint.Address.ToString() + " port " + myEndpoint.Port.ToString() + ". There maybe another service listening on that port.");
					mySocket.Close();
				}
				else
				{
					this.AddMsg(Level.Verbose, "Handled StartListener socket exception: " + se.Message);
					this.AddMsg(Level.Debug, "Handled StartListener socket exception at: " + se.StackTrace);
					Loop = false;
				}
			}
		}

		private void StartCheckTimer()
		{
			// The timer first fires one second after start and then every second; every call
			// disposes the CheckTimer before it and replaces it.
			if (CheckTimer != null)
				CheckTimer.Dispose();
			CheckTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.CheckStates), null, 1000, 1000);
		}

		/// <summary>
		/// This runs on a thread-pool thread. It asks each live transfer to check its own state and
		/// collects the indices of dead or null entries for removal.
		/// </summary>
		private void CheckStates(Object state)
		{
			this.AddMsg(NSpring.Logging.Level.Debug, DateTime.Now.ToString() + " Server CheckStates timer callback started...");
			lock (this.CurrStatesLock)
			{
				if (this.CurrStates.Count > 0)
				{
					List<int> RemoveIndices = new List<int>(this.CurrStates.Count);
					for (int ii = 0; ii < this.CurrStates.Count; ii++)
					{
						if (this.CurrStates[ii].process != null && this.CurrStates[ii].process.IsListening)
						{
							this.CurrStates[ii].process.CheckStates();
						}
						else
						{
							RemoveIndices.Add(ii);
						}
					}
					// Removal goes in reverse index order so that each RemoveAt leaves the lower
					// indices still to be removed where they are.
					for (int ii = RemoveIndices.Count - 1; ii >= 0; ii--)
					{
						try
						{
							this.AddMsg(NSpring.Logging.Level.Verbose, "Removing state at index " + RemoveIndices[ii].ToString());
							if (this.CurrStates[RemoveIndices[ii]].process != null)
								this.CurrStates[RemoveIndices[ii]].process.MyClose();
							if (this.CurrStates[RemoveIndices[ii]].thread != null)
								this.CurrStates[RemoveIndices[ii]].thread.Interrupt();
							// The entry's references are cleared before it leaves the list.
							this.CurrStates[RemoveIndices[ii]].threadStart = null;
							this.CurrStates[RemoveIndices[ii]].process = null;
							this.CurrStates[RemoveIndices[ii]].thread = null;
							this.CurrStates.RemoveAt(RemoveIndices[ii]);
							this.AddMsg(NSpring.Logging.Level.Debug, "CheckStates Count after " + this.CurrStates.Count.ToString());
						}
						catch
						{
							this.AddMsg(NSpring.Logging.Level.Verbose, "An error occurred while trying to remove a state");
						}
					}
				}
			}
			this.AddMsg(NSpring.Logging.Level.Debug, "...Server CheckStates timer callback finished " + DateTime.Now.ToString());
		}

		private void StartReceive()
		{
			while (Loop)
			{
				bool Received = false;
				// A new buffer is allocated for every datagram because it is handed to
				// ProcessDatagram and kept there.
				Byte[] ByteBuffer = new Byte[MaxRecvSize]; // State object for reading client data
				System.Net.EndPoint RemoteEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 0);
				this.AddMsg(Level.Verbose, "Waiting for datagram...");
				int NumBytesReceived = 0;
				try
				{
					NumBytesReceived = mySocket.ReceiveFrom(ByteBuffer, ref RemoteEndPoint);
					Received = true;
					
				}
				catch(Exception we)
				{
					// When Loop is false the exception comes from StopListener closing the socket,
					// so nothing is logged.
					if (Loop)
					{
						this.AddMsg(NSpring.Logging.Level.Info, "An error occurred while trying receive a packet");
						this.AddMsg(Level.Verbose, "Handled receive packet exception: " + we.Message);
						this.AddMsg(Level.Debug, "Handled receive packet exception at: " + we.StackTrace);
					}
				}
				if (Received)
				{
					IPEndPoint RemoteIPEndPoint = (IPEndPoint)RemoteEndPoint;
					this.AddMsg(Level.Verbose, "Received datagram from " + RemoteIPEndPoint.Address.ToString() + ":" + RemoteIPEndPoint.Port.ToString());
					bool OKtoProcess = true;
					// In client mode only datagrams from ClientHost are accepted. ClientHost is
					// first tried as an IP literal and otherwise resolved through DNS on every
					// datagram.
					if (ClientMode)
					{
						this.AddMsg(Level.Debug, "Entered ClientMode");
						OKtoProcess = false;
						bool IsIP = false;
						IPAddress CheckIP;
						IsIP = IPAddress.TryParse(ClientHost, out CheckIP);
						if (CheckIP != null && IsIP && RemoteIPEndPoint.Address.Equals(CheckIP))
						{
							OKtoProcess = true;
						}
						if (!IsIP)
						{
							// A DNS failure here drops the datagram, and listening goes on.
							IPAddress[] DNSResults = new IPAddress[0];
							try{DNSResults = Dns.GetHostAddresses(ClientHost);}catch(SocketException){}
							foreach (IPAddress ipdns in DNSResults)
							{
								if (RemoteIPEndPoint.Address.Equals(ipdns))
								{
									OKtoProcess = true;
								}
							}
						}
					}
					// The blocked-address check applies in both modes; a blocked sender is logged
					// and dropped.
					bool BlockedIP = false;
					if (BadIPs != null && BadIPs.Length != 0)
					{
						this.AddMsg(Level.Debug, "Checking to see if IP is in list of bad IPs");
						foreach (IPAddress ipdns in BadIPs)
						{
							if (RemoteIPEndPoint.Address.Equals(ipdns))
							{
								BlockedIP = true;
							}
						}
						this.AddMsg(Level.Debug, "Finished bad IP check");
					}
					if (OKtoProcess == true)
					{
						if (BlockedIP == false)
						{
							ProcessDatagram(ByteBuffer, NumBytesReceived, RemoteIPEndPoint);
						}
						else
						{
							this.AddMsg(NSpring.Logging.Level.Info, "Blocking TFTP request from " + RemoteIPEndPoint.Address.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Only byte 1 of the opcode is read, so byte 0 is ignored; opcodes 1 and 2 start a new
		/// transfer and any other value gets Error4 back.
		/// </summary>
		private void ProcessDatagram(byte[] ReceivedBytes, int NumBytesReceived, IPEndPoint RemoteEndPoint)
		{
			// Send back a response.
			int OpCode = ReceivedBytes[1];
			string PrintRemoteEndPoint = RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port.ToString();
			this.AddMsg(Level.Verbose, "Found Opcode " + OpCode.ToString() + " from " + PrintRemoteEndPoint);
			if (OpCode == 1 | OpCode == 2)
			{
				TFTPServerProcessContainer newProcessContainer = new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel, this.AllowRRQ, this.AllowWRQ, this.AllowWRQOverwrite, this.AllowOptions, this.RRQWRQStateCheck, this.ResendInterval, this.Timeout, this.logger, this.myEndpoint.Address));
				lock(this.CurrStatesLock)
				{
					CurrStates.Add(newProcessContainer);
				}
				// This waits up to six times 100 ms for the new process to report IsListening;
				// setting ii to 10 ends the wait early. If it never listens, the entry stays in
				// CurrStates until the timer removes it.
				for (int ii = 0; ii <= 5; ii++)
				{
					if (newProcessContainer.process != null && newProcessContainer.process.IsListening)
					{
						lock (this.CurrStatesLock)
						{
							// The new process's events are hooked before the first datagram is
							// handed to it, so a transfer that ends quickly forwards its events too.
							newProcessContainer.process.TFTPServerProcessEvent += TFTPProcessEventListener;
							newProcessContainer.process.ProcessDatagram(ReceivedBytes, NumBytesReceived, RemoteEndPoint);
							this.OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(newProcessContainer.process));
						}
						ii = 10;
					}
					else
					{
						// wait
						Thread.Sleep(100);
					}
				}
			}
			else
			{
				this.AddMsg(Level.Verbose, "Sending error4 generated in default case " + PrintRemoteEndPoint);
				this.Send(RemoteEndPoint, this.Error4);
			}
		}

		public void TFTPProcessEventListener(Object sender, TFTPServerProcessEventArgs e)
		{
			this.AddMsg(e.EventLevel, e.EventString);
		}

		private void Send(System.Net.IPEndPoint RemoteEndPoint, byte[] Data)
		{
			try
			{
				// The send is asynchronous; SendCallback completes it on another thread.
				mySocket.BeginSendTo(Data, 0, Data.Length, SocketFlags.None, RemoteEndPoint, new AsyncCallback(SendCallback), mySocket);
			}
			catch (Exception e)
			{
				this.AddMsg(Level.Info, "A problem occurred while trying to send a packet to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port.ToString());
				this.AddMsg(Level.Verbose, "Handled exception in send : " + e.Message);
				this.AddMsg(Level.Debug, "Handled RRQ file exception: " + e.StackTrace);
			}
		}

		private void SendUnknownError(System.Net.IPEndPoint RemoteEndPoint)
		{
			this.Send(RemoteEndPoint, this.ErrorUnknown);
		}

		private void SendCallback(System.IAsyncResult result)
		{
			Socket mySocket = (Socket)result.AsyncState;
			// EndSendTo throws when the send failed or the socket has been closed since; the packet
			// is then lost, as it would be on the network.
			try{mySocket.EndSendTo(result);}
			catch(ObjectDisposedException){}
			catch(SocketException){}
		}

		/// <summary>
		/// Ready-made error packets: opcode 5, then a two-byte error code, then an ASCII message
		/// ending in a zero byte.
		/// </summary>
		public readonly byte[] Error1 = {0, 5, 0, 1, 70, 105, 108, 101, 32, 110, 111, 116, 32, 102, 111, 117, 110, 100, 46, 0};
		public readonly byte[] Error2 = {0, 5, 0, 2, 65, 99, 99, 101, 115, 115, 32, 118, 105, 111, 108, 97, 116, 105, 111, 110, 46, 0};
		public readonly byte[] Error3 = {0, 5, 0, 3, 68, 105, 115, 107, 32, 102, 117, 108, 108, 32, 111, 114, 32, 97, 108, 108, 111, 99, 97, 116, 105, 111, 110, 32, 101, 120, 99, 101, 101, 100, 101, 100, 46, 0};
		public readonly byte[] Error4 = {0, 5, 0, 4, 73, 108, 108, 101, 103, 97, 108, 32, 84, 70, 84, 80, 32, 111, 112, 101, 114, 97, 116, 105, 111, 110, 46, 0};
		public readonly byte[] Error5 = {0, 5, 0, 5, 85, 110, 107, 110, 111, 119, 110, 32, 116, 114, 97, 110, 115, 102, 101, 114, 32, 73, 68, 46, 0};
		public readonly byte[] Error6 = {0, 5, 0, 6, 70, 105, 108, 101, 32, 97, 108, 114, 101, 97, 100, 121, 32, 101, 120, 105, 115, 116, 115, 46, 0};
		public readonly byte[] Error7 = {0, 5, 0, 7, 78, 111, 32, 115, 117, 99, 104, 32, 117, 115, 101, 114, 46, 0};
		public readonly byte[] Error8 = {0, 5, 0, 8, 84, 114, 97, 110, 115, 102, 101, 114, 32, 116, 101, 114, 109, 105, 110, 97, 116, 101, 100, 32, 100, 117, 101, 32, 116, 111, 32, 111, 112, 116, 105, 111, 110, 32, 110, 101, 116, 105, 97, 116, 105, 111, 110, 46, 0};
		public readonly byte[] ErrorUnknown = {0, 5, 0, 0, 65, 110, 32, 117, 110, 107, 110, 107, 110, 111, 119, 110, 32, 101, 114, 114, 111, 114, 32, 111, 99, 99, 117, 114, 114, 101, 100, 46, 0};

		/// <summary>Create a TFTP Server Transfer which will connect to a remote TFTP server and download a file</summary>
		public void GetFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
		{
			// A host name is resolved to an address of the listening socket's family. A name that does not
			// resolve throws here, before anything changes.
			IPEndPoint myRemoteIEP = new IPEndPoint(TFTPServerProcess.HostAddress(Host, myEndpoint.Address.AddressFamily), Port);
			TFTPServerProcessContainer newProcessContainer = new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel, this.AllowRRQ, this.AllowWRQ, this.AllowWRQOverwrite, this.AllowOptions, this.RRQWRQStateCheck, this.ResendInterval, this.Timeout, this.logger, this.myEndpoint.Address));
			this.OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(newProcessContainer.process));
			newProcessContainer.process.TFTPServerProcessEvent += TFTPProcessEventListener;
			// ClientMode stays on after the transfer ends, so from then on the listener only
			// accepts datagrams from this host.
			this.ClientMode = true;
			this.ClientHost = Host;
			lock (CurrStatesLock)
			{
				CurrStates.Add(newProcessContainer);
			}
			for (int ii = 0; ii <= 5; ii++)
			{
				if (newProcessContainer.process.IsListening)
				{
					newProcessContainer.process.GetFile(Host, Port, Filename, Filesize, Timeout, TransferSize);
					ii = 10;
					// A new check timer is started, which disposes and replaces any timer running
					// before.
					this.StartCheckTimer();
				}
				else
				{
					// wait
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>Create a TFTP Server Transfer which will connect to a remote TFTP server and transfer a file</summary>
		public void PutFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
		{
			// A host name is resolved to an address of the listening socket's family. A name that does not
			// resolve throws here, before anything changes.
			IPEndPoint myRemoteIEP = new IPEndPoint(TFTPServerProcess.HostAddress(Host, myEndpoint.Address.AddressFamily), Port);
			TFTPServerProcessContainer newProcessContainer = new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel, this.AllowRRQ, this.AllowWRQ, this.AllowWRQOverwrite, this.AllowOptions, this.RRQWRQStateCheck, this.ResendInterval, this.Timeout, this.logger, this.myEndpoint.Address));
			this.OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(newProcessContainer.process));
			newProcessContainer.process.TFTPServerProcessEvent += TFTPProcessEventListener;
			this.ClientMode = true;
			this.ClientHost = Host;
			lock (CurrStatesLock)
			{
				CurrStates.Add(newProcessContainer);
			}
			for (int ii = 0; ii <= 5; ii++)
			{
				if (newProcessContainer.process.IsListening)
				{
					newProcessContainer.process.PutFile(Host, Port, Filename, Filesize, Timeout, TransferSize);
					ii = 10;
					this.StartCheckTimer();
				}
				else
				{
					// wait
					Thread.Sleep(100);
				}
			}
		}

		private void OnTFTPServerEvent(TFTPServerEventArgs e)
		{
			if (TFTPServerEvent != null)
				TFTPServerEvent(null, e);
		}

		private void OnTFTPServerTransferEvent(TFTPServerTransferEventArgs e)
		{
			if (TFTPServerTransferEvent != null)
				TFTPServerTransferEvent(null, e);
		}
		
		private void AddMsg(Level level, string text)
		{
			// Events and log entries are filtered separately by EventLevel and LogLevel; a message
			// goes to the log only while the logger is open.
			if (level >= EventLevel)
			{
				OnTFTPServerEvent(new TFTPServerEventArgs(text));
			}
			if (logger.IsOpen && level >= LogLevel)
			{
				logger.Log(level, text);
			}
		}
		
		private void SetIPAddr()
		{
			try
			{
				// The last IPv4 address in the host's list is the one kept. If the host has no
				// IPv4 address, myEndpoint stays null and AddMsg below throws.
				foreach (IPAddress tempIP in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
				{
					if (tempIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
						myEndpoint = new System.Net.IPEndPoint(tempIP, ListenerPort);
				}
			}
			catch (System.Net.Sockets.SocketException)
			{
				myEndpoint = new System.Net.IPEndPoint(IPAddress.Any, ListenerPort);
			}
			AddMsg(Level.Verbose, myEndpoint.ToString());
		}
	
		private void SetIPAddr(IPAddress IPAddr)
		{
			try
			{
				// Any binds to all interfaces. Any other address is used only if the host owns it;
				// otherwise the first host address, of any family, is used.
				if (IPAddress.Any == IPAddr)
				{
					myEndpoint = new System.Net.IPEndPoint(IPAddress.Any, ListenerPort);
				}
				else
				{
					IPHostEntry IPHE = Dns.GetHostEntry(Dns.GetHostName());
					bool found = false;
					for (int ii = 0; ii < IPHE.AddressList.Length; ii++)
					{
						if (IPHE.AddressList[ii].Equals(IPAddr))
						{
							found = true;
							myEndpoint = new System.Net.IPEndPoint(IPHE.AddressList[ii], ListenerPort);
							AddMsg(Level.Debug, "SetIPAddr found match and setting to " + IPHE.AddressList[ii].ToString());
						}
					}
					if (! found)
					{
						myEndpoint = new System.Net.IPEndPoint(IPHE.AddressList[0], ListenerPort);
					}
				}
			}
			catch (SocketException)
			{
				myEndpoint = new System.Net.IPEndPoint(IPAddress.Any, ListenerPort);
			}
			AddMsg(Level.Verbose, myEndpoint.ToString());
		}

		/// <summary>Returns true if the server has a valid configuration and is acctively listening</summary>
		public bool IsListening
		{
			get
			{
				return this.Loop;
			}
		}

		/// <summary>Gets or Sets the path to read/write files from/to</summary>
		public string Path
		{
			get
			{
				return this.FullPath;
			}
			set
			{
				if (System.IO.Directory.Exists(value))
				{
					this.FullPath = value;
				}
			}
		}

		/// <summary>Gets or Sets the desired level of event listening. Valid values: "Debug", "Verbose", "Config", "Info", "Warning", and "Exception"</summary>
		public string SendEventLevel
		{
			get
			{
				return EventLevel.ToString();
			}
			set
			{
				switch (value)
				{
					case "Debug" :
						EventLevel = Level.Debug;
						break;
					case "Verbose" :
						EventLevel = Level.Verbose;
						break;
					case "Config" :
						EventLevel = Level.Config;
						break;
					case "Info" :
						EventLevel = Level.Info;
						break;
					case "Warning" :
						EventLevel = Level.Warning;
						break;
					case "Exception" :
						EventLevel = Level.Exception;
						break;
				}
			}
		}

		/// <summary>Gets or Sets the logging level. Valid values:"Debug", "Verbose", "Config", "Info", "Warning", and "Exception"</summary>
		public string LoggingLevel
		{
			get
			{
				return LogLevel.ToString();
			}
			set
			{
				switch (value)
				{
					case "Debug" :
						logger.Level = Level.Debug;
						this.LogLevel = Level.Debug;
						break;
					case "Verbose" :
						logger.Level = Level.Verbose;
						this.LogLevel = Level.Verbose;
						break;
					case "Config" :
						logger.Level = Level.Config;
						this.LogLevel = Level.Config;
						break;
					case "Info" :
						logger.Level = Level.Info;
						this.LogLevel = Level.Info;
						break;
					case "Warning" :
						logger.Level = Level.Warning;
						this.LogLevel = Level.Warning;
						break;
					case "Exception" :
						logger.Level = Level.Exception;
						this.LogLevel = Level.Exception;
						break;
				}
			}
		}

		/// <summary>Gets the IP address the server is listening on, or Sets the IP address to listen on</summary>
		public IPAddress[] ListenerIPAddresses
		{
			get
			{
				if (myEndpoint != null)
				{	
					List<IPAddress> Tmp = new List<IPAddress>();
					Tmp.Add(myEndpoint.Address);
					return Tmp.ToArray();
				}
				return new IPAddress[0];
			}
			set
			{
				// Changes are ignored while listening. The setter uses only value[0], so an empty
				// array throws.
				if (IsListening == false)
				{
					SetIPAddr(value[0]);
				}
			}
		}

		/// <summary>Gets the port number the server is listening on, or Sets the port number to listen on</summary>
		public int ListenerPortNumber
		{
			get
			{
				return myEndpoint.Port;
			}
			set
			{
				if (IsListening == false)
				{
					this.ListenerPort = value;
					SetIPAddr();
				}
			}
		}

		/// <summary>Returns the number of active sessions</summary>
		public int NumberSessions
		{
			get
			{
				// The count is read without the lock and can include finished transfers until the
				// next timer pass removes them.
				return this.CurrStates.Count;
			}
		}

		private void FileAccess(string access)
		{
			// An unknown access string leaves the current flags as they are. Overwrite is allowed
			// only together with write.
			switch (access)
			{
				case "No Access" :
					AllowRRQ = false;
					AllowWRQ = false;
					AllowWRQOverwrite = false;
					break;
				case "Read Only" :
					AllowRRQ = true;
					AllowWRQ = false;
					AllowWRQOverwrite = false;
					break;
				case "Write" :
					AllowRRQ = false;
					AllowWRQ = true;
					AllowWRQOverwrite = false;
					break;
				case "Read and Write" :
					AllowRRQ = true;
					AllowWRQ = true;
					AllowWRQOverwrite = false;
					break;
				case "Read and Overwrite" :
					AllowRRQ = true;
					AllowWRQ = true;
					AllowWRQOverwrite = true;
					break;
			}
		}

		/// <summary>Gets or Sets the resend interval in seconds</summary>
		public int ResendIntervalSeconds
		{
			get
			{
				return this.ResendInterval;
			}
			set
			{
				// Values outside 1..255 are ignored silently and the old value stays.
				if (value >= 1 && value <= 255)
				{
					this.ResendInterval = value;
				}
			}
		}

		/// <summary>Gets or Sets the timeout in seconds</summary>
		public int TimeoutSeconds
		{
			get
			{
				return this.Timeout;
			}
			set
			{
				if (value >= 1 && value <= 255)
				{
					this.Timeout = value;
				}
			}
		}

		/// <summary>Gets or Sets how the server logs events.</summary>
		public string[] LoggingMethod
		{
			get
			{
				return new string[] {logger.GetType().ToString(), LoggingMethodOptions};
			}
			set
			{
				try
				{
					// The array must hold exactly two items: a kind of logger and its option
					// string. The old logger is closed before the new one replaces it.
					if (value.Length == 2)
					{
						this.AddMsg(NSpring.Logging.Level.Debug, "Changing logger to " + value[0] + " with options " + value[1]);
						if (logger.IsOpen)
						{
							logger.Close();
						}
						switch (value[0].ToLower())
						{
							case "windows event":
								logger = new NSpring.Logging.Loggers.WindowsEventLogger(value[1]);
								break;
							case "sql":
								System.Data.SqlClient.SqlConnection tmpSQLConn = new System.Data.SqlClient.SqlConnection(value[1]);
								// The table name comes from the assembly name; timestamp, level
								// and message are inserted through the pattern placeholders.
								logger = new NSpring.Logging.Loggers.DatabaseLogger(tmpSQLConn, "INSERT INTO [" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " Log] ([EventDatetime], [EventLevel], [EventMessage]) VALUES ('{ts}', '{ln}', '{msg}')");
								logger.EventFormatter = new NSpring.Logging.EventFormatters.PatternEventFormatter("{ts} {msg}");
								break;
							case "text file":
								// File and XML loggers are replaced only when the current logger
								// is of another type, so a new path given while one is active is
								// ignored.
								if (logger.GetType().ToString() != "NSpring.Logging.Loggers.FileLogger")
								{
									logger = new NSpring.Logging.Loggers.FileLogger(value[1]);
								}
								break;
							case "xml file":
								if (logger.GetType().ToString() != "NSpring.Logging.Loggers.StreamLogger")
								{
									System.IO.Stream tmpStream = new System.IO.FileStream(value[1], System.IO.FileMode.Append);
									logger = new NSpring.Logging.Loggers.StreamLogger(tmpStream);
								}
								break;
							case "email":
								string[] tmpEmail;
								// Email options must split into exactly three comma-separated
								// parts; otherwise the old logger, already closed above, is
								// reopened below.
								tmpEmail = value[1].Split(new char[] {','});
								if (tmpEmail.Length == 3)
								{
									logger = new NSpring.Logging.Loggers.EmailLogger(tmpEmail[0], tmpEmail[1], tmpEmail[2]);
								}
								break;
							default:
								logger.Open();
								this.AddMsg(NSpring.Logging.Level.Debug, "Someone tried changing the logger to some type we don't know: " + value[0]);
								break;
						}
						logger.Level = this.LogLevel;
						if (logger.IsOpen != true)
						{
							logger.Open();
						}
						this.LoggingMethodOptions = value[1];
					}
					else
					{
						this.AddMsg(NSpring.Logging.Level.Debug, "Someone tried changing the logger and had " + value.Length.ToString() + " items in the array so we didn't do anything.");
					}
				}
				catch (Exception e)
				{
					this.AddMsg(NSpring.Logging.Level.Info, "An error occurred while trying to change the logging method");
					this.AddMsg(NSpring.Logging.Level.Verbose, "Handled exception: " + e.Message);
					this.AddMsg(NSpring.Logging.Level.Debug, "Handled exception at: " + e.StackTrace);
				}
			}
		}

		/// <summary>Gets or Sets a list of blocked IPs, seperated by semi-colons</summary>
		public string BlockedIPs
		{
			get
			{
				string tmpString = "";
				if (this.BadIPs != null)
				{
					for (int ii = 0; ii < this.BadIPs.Length; ii++)
					{
						// Null slots come from entries that failed to parse when the list was set;
						// they are skipped, but a trailing separator can remain.
						if (this.BadIPs[ii] != null)
						{
							tmpString += this.BadIPs[ii].ToString();
							if (ii != this.BadIPs.Length - 1)
							{
								tmpString += ";";
							}
						}
					}
				}
				return tmpString;
			}
			set
			{
				int count = 0;
				// Entries that fail to parse leave null slots at the end of the array, and
				// StartReceive's Equals checks simply skip over them.
				string[] newIPs = value.Split(new char[] {';'});
				IPAddress[] tmpIPs = new IPAddress[newIPs.Length];
				foreach (string newIP in newIPs)
				{
					IPAddress newIPAddress;
					if (IPAddress.TryParse(newIP, out newIPAddress))
					{
						tmpIPs[count] = newIPAddress;
						count++;
					}
				}
				this.BadIPs = tmpIPs;
			}
		}
	}
}
