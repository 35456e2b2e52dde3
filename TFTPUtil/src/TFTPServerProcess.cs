// Description: Provides TFTP server functionality
// References:
//  TFTP File Transfer Protocol Specification found at http://rfc.net/rfc1350.html
//  RFC 2348: TFTP Block Sizes
//  RFC 2349: Timeout interval and Transfer size

using System;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Data;
using NSpring.Logging;

namespace TFTPUtil
{
    public class TFTPServerProcess
    {
        // Unique identifier per instance, used only for easier debugging when looking at log files
        public readonly Guid ident = Guid.NewGuid();

        // See description in the Properties below
        private int ResendInterval = 1;
        public bool AllowWRQ;
        private int Timeout = 10;
        public bool AllowOptions = true;
        public bool AllowRRQ = true;
        public bool AllowWRQOverwrite;
        private int ListenerPort = 69;
        public bool RRQWRQStateCheck = true;

        // The directory that files are served out of and stored into
        private string FullPath = Directory.GetCurrentDirectory();

        // This type is used to tell the logging stuff what to display or log when something
        private NSpring.Logging.Level LogLevel = Level.Info;
        private Level EventLevel = Level.Info;

        // This type is returned for each TFTP state that has something to display to the user
        public event TFTPServer.TFTPServerProcessHandler TFTPServerProcessEvent;

        // This is the maximum number of bytes that we will recv at once. The largest TFTP packet would be 516 bytes
        // 	(four byte header, 512 byte data). 65468 = 65536 - 68, the largest packet size minus the UDP and IP headers
        private const int MaxRecvSize = 65468;

        // Indicates if the processing threads should continue to process requests or else stop receiving datagrams
        private bool Loop;

        // The endpoint that this server will listen on for requests
        private IPEndPoint myEndpoint;

        // The receiving side of the connection
        private Socket mySocket;

        // The default blocksize
        private const int DefaultBlockSize = 512;

        // Indicates if this instance is acting as a TFTP client
        private bool ClientMode;

        // Indicates if this instance is acting as a TFTP client sending a file
        private bool PutClientMode;

        // The remote host this instance talks to when acting as a TFTP client
        private string ClientHost;

        // The current TFTP client and server command state
        private TFTPState State = null;

        // Used synce the set of state information stored between the light weight processes
        private readonly object CurrStatesLock = new Object();

        // The logger
        private NSpring.Logging.Logger logger;

        // A count of timeout periods that lead us to stop the listener if we sit too long without any action
        private int TimeoutCounter;

        // This allows the timeout checker to resend ACKs back to the client, if we are doing a put we do not want to resend our ACKs
        private bool sentOACK = false;

        /// <summary>
        /// This is a list of winsock error codes http://tangentsoft.net/wskfaq/appendix.html
        /// 
        /// WSAENOTSOCK		The descriptor is not a socket.
        /// WSAEMSGSIZE		The socket is message oriented, and the message is larger than the maximum supported by the underlying transport.
        /// WSAECONNABORTED		Client aborted connection
        /// WSAECONNRESET		TFTP Client aborted the connection
        /// WSAEACCES		The requested address is a broadcast address, but the appropriate flag was not set.
        /// 			Call setsockopt (SO_BROADCAST).
        /// </summary>
        /// 
        public TFTPServerProcess() 
        {
			// create the endpoint we intend to listen on
            IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
			myEndpoint = new IPEndPoint(IPHost.AddressList[0],0); //0 for OS assigned port
				
        }//end ctor TFTPServerProcess

        /// <summary>
        /// This method is used throughout the implementation of the TFTP server when logging messages are required.
        /// It will send data or an event to the calling code when there is output to display to the user
        /// </summary>
        private void OnTFTPServerEvent(TFTPServerProcessEventArgs e) 
        {
            if (TFTPServerProcessEvent != null)
                TFTPServerProcessEvent(null,e);
			else
			{
				if(this.logger != null && this.logger.IsOpen)
				{
					this.logger.Log(e.EventLevel,e.EventString);
				}
			}
        }

        private void AddMsg(Level level, string text) {
            OnTFTPServerEvent(new TFTPServerProcessEventArgs(text,level));
        }//end AddMsg

        /// <summary>
        /// This ctor is used for initialization when the caller provides the settings and the logger instance.
        /// The reason for allowing the logger instance to be passed
        /// in is that it allows multiple instances of the server to share a logger without creating multiple streams pointing
        /// to the same log file which will inevitably cause problems with having many different streams open to the same file.
        /// This ctor will initialize the IP, port,
        /// and listener end point in the same manner as the default constructor, preferring the passed server address
        /// </summary>
        /// <param name="FilePath">The directory to store files received by this TFTP Server and the directory to serve files out of</param>
        /// <param name="LoggingLevel">Pass in a NSpring.Logging.Level object that indicates what level of logging you wish to occur</param>
        /// <param name="DisplayLevel">Pass in a NSpring.Logging.Level object that indicates what level of logging events you wish to be passed to UI callers</param>
        /// <param name="AllowRRQ">Pass a bool value to set the corresponding property</param>
        /// <param name="AllowWRQ">Pass a bool value to set the corresponding property</param>
        /// <param name="AllowWRQOverwrite">Pass a bool value to set the corresponding property</param>
        /// <param name="AllowTFTPOptions">Pass a bool value to set the corresponding property</param>
        /// <param name="CheckReadWriteState">Pass a bool value to set the corresponding property</param>
        /// <param name="ResendInterval">Pass a value to set the corresponding property</param>
        /// <param name="TimeoutInterval">Pass a value to set the corresponding property</param>
        public TFTPServerProcess (string FilePath, Level LoggingLevel, Level DisplayLevel,
            bool AllowRRQ, bool AllowWRQ, bool AllowWRQOverwrite, bool AllowTFTPOptions,
            bool CheckReadWriteState, int ResendInterval, int TimeoutInterval,NSpring.Logging.Logger logger,IPAddress srvaddr) 
        {
			// create the endpoint we intend to listen on
			IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
			myEndpoint = new IPEndPoint(IPHost.AddressList[0],0); //0 for OS assigned port

			for(int i=0;i<IPHost.AddressList.Length;i++)
			{
				if(IPHost.AddressList[i].Equals(srvaddr))
				{
					myEndpoint = new IPEndPoint(IPHost.AddressList[i],0); //0 for OS assigned port
					i = IPHost.AddressList.Length;
				}
			}

			// Where in the system should we store incoming files (relative path is relative to application directory)
			this.FullPath = FilePath;

			// Log and display events should be based on the level passed in
			this.LogLevel = LoggingLevel;
			this.EventLevel = DisplayLevel;

			this.AllowOptions = AllowTFTPOptions;
            this.AllowRRQ = AllowRRQ;
            this.AllowWRQ = AllowWRQ;
            this.AllowWRQOverwrite = AllowWRQOverwrite;

            this.RRQWRQStateCheck = CheckReadWriteState;

            this.ResendInterval = ResendInterval;
            this.Timeout = TimeoutInterval;

			this.logger = logger;
		}//end ctor TFTPServerProcess

		

		/// <summary>
        /// This method will close the socket that is listening fo for TFTP requests and set the Loop field to false.
        /// The code that kicks off this TFTP server's processing thread should also use this method to stop the server
        /// when needed.
        /// </summary>
        public void StopListener() 
        {
            AddMsg(Level.Verbose, ident.ToString() + ": Process stopping Listening.");
            
            // We need to get rid of the socket for this instance
			this.Loop = false;
			try
			{
				if (mySocket != null) 
				{
					this.mySocket.Shutdown(SocketShutdown.Receive); // Don't wait for the 60 or so seconds for Winsock to timeout.
													// Just kill the winsock connection.
				} //end if
			}
			catch(SocketException) {}
			catch(ObjectDisposedException e)
			{
				System.Reflection.MethodBase m = new StackFrame().GetMethod();
                AddMsg(Level.Verbose, "Caught socket object disposed exception in " + m.Name);
				AddMsg(Level.Debug,"Socket exception: " + e.Message + "\n" + e.StackTrace);
			}
			
			// sm might set this value to null while we are checking it for null, lets wait until we are out of the
			// critical sections before setting this thing to null
			lock(this.CurrStatesLock) 
			{ 
                if (State != null)
                    State.Close();
			}// end lock
			
			AddMsg(Level.Debug, ident.ToString() + ": TFTPServer Process Thread stopped listening on " + myEndpoint.Address.ToString() +
				":" + ListenerPort.ToString());
		}//end StopListener
        
        /// <summary>
        /// Destructor method will make sure that we close the socket we are listening for TFTP requests on
        /// </summary>
        ~TFTPServerProcess() 
        {
            // Lets do a sanity check here, if all else fails make sure that we clean up this little thing we created
            if (State != null) 
            {
                State.Close();
                State = null;
            }

            if (mySocket != null) 
			{
				try
				{
					try { mySocket.Shutdown(SocketShutdown.Both); } catch(SocketException) {}
					mySocket.Close();
				}
				catch(ObjectDisposedException e)
				{
					System.Reflection.MethodBase m = new StackFrame().GetMethod();
                    AddMsg(Level.Verbose, "Caught socket object disposed exception in " + m.Name);
					AddMsg(Level.Debug,"Socket exception: " + e.Message + "\n" + e.StackTrace);
				}
			}
        } // end dtor

		/// <summary>
		/// Public access method of closing the socket since we are using a private member variable for this function in the
		/// normal processing of the code
		/// </summary>
        public void MyClose() {

			this.mySocket.Close();
			this.mySocket = null;

        }//end MyClose

		/// <summary>
		/// This method is used to setup the socket to listen for data on the end point the class expects to listen on.
		/// </summary>
        public void StartListener() 
        {
            try 
            {
				AddMsg (Level.Verbose, ident.ToString() + ": Creating Socket");
				mySocket = new Socket(myEndpoint.Address.AddressFamily,SocketType.Dgram,ProtocolType.Udp);
				AddMsg (Level.Verbose, ident.ToString() + ": Binding Socket");
				mySocket.Bind(myEndpoint); 
				ListenerPort = ((IPEndPoint)mySocket.LocalEndPoint).Port;
                Loop = true;
                AddMsg (Level.Verbose, ident.ToString() + ": Process starting to Listen");
                AddMsg(Level.Debug,ident.ToString() + ": TFTPServer Process Thread listening for requests on IP address " + myEndpoint.Address.ToString() +
                    " port " + myEndpoint.Port.ToString());
                StartReceive();
            }
            catch (ObjectDisposedException e) 
            { 
                Loop = false;
                System.Reflection.MethodBase m = new StackFrame().GetMethod();
                AddMsg(Level.Verbose, ident.ToString() + ": Handled " + m.Name + " socket exception: " + e.Message);
                AddMsg(Level.Debug,ident.ToString() + ": Handled " + m.Name + " socket exception at: " + e.StackTrace);

            }
            catch (SocketException e) 
            { 
                Loop = false;
                if (e.ErrorCode == 10048) {
                    AddMsg(Level.Exception, "Unable to start listening on " + myEndpoint.Address.ToString() +
                        " port " + myEndpoint.Port.ToString() + ". There maybe another"
                        + " service listening on that port." );
                    
                } else {
                    System.Reflection.MethodBase m = new StackFrame().GetMethod();
                    AddMsg(Level.Verbose, ident.ToString() + ": Handled " + m.Name + " socket exception: " + e.Message);
                    AddMsg(Level.Debug,ident.ToString() + ": Handled " + m.Name + " socket exception at: " + e.StackTrace);
                    Loop = false;
                }
            }
        }//end StartListener

        /// <summary>
        /// This method is called via the HeartBeat timer event, each time that the timer is called we run the Windows Timer
        /// callback function called heartBeatHandler in TFTPServerManager to call the Heart beat event handler of this
        /// TFTP server instance. 
        /// 
        /// Within the HearBeat event code we use this method to check certain information about the current TFTP state that
        /// is going on. If we are waiting on a packet and the timeout has been reached we will close the state, and if there
        /// is no state for longer than the timeout period we stop the listener.
        /// 
        /// When using a timer thread this way it does not hurt to delegate handling these events to the UI thread since requests
        /// and responses are occurring at the sub millisecond level and our timer processing is in seconds!
        /// </summary>
        public void CheckStates() 
        {
			AddMsg (Level.Debug, ident.ToString() + ": " + DateTime.Now.ToString() + "Process CheckStates timer callback started.");

            // Lets do a timeout check for the current state
            lock(CurrStatesLock) 
            {
                if (State != null) 
                {
                    // First lets check if the state is closing
                    if (State.TransferState.Closed) 
                    {
						AddMsg (Level.Verbose, ident.ToString() + ": " + DateTime.Now.ToString() + " CheckStates timer calling stoplistener because the state is closed.");
                        StopListener();
                    } 
                    else 
                    {
						if ((DateTime.Now.Ticks-State.Timestamp)>0) 
						{
							// Check if an error has timed out
							if (((DateTime.Now.Ticks-State.Timestamp)/10000000) > State.TimeoutSeconds) 
							{
								AddMsg(Level.Info,"Timeout for " + State.TransferType + " request of file " + State.Filename 
                                    + " connection " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
								AddMsg(Level.Verbose, "Timeout was " + ((DateTime.Now.Ticks-State.Timestamp)/10000000) + " seconds");
                                    
								// Finally lets stop the service
                                State.ErrorOccurred = true;
                                State.ErrorMsg = "Timeout occured for " + State.TransferType + " request of file " + State.Filename + " from " + State.RemoteIPAddress;
                                State.Close();
                            } 
							else if((((DateTime.Now.Ticks-State.Timestamp)/10000000) > State.ResendIntervalSeconds) && (State.OriginalOpcode == 2)) 
							{
							  // Resend ACK datagrams to keep it from timing out
								AddMsg(Level.Info,"Resending ACK to " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
															
		                        IPEndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Parse(State.RemoteIPAddress),State.RemotePortNumber);
								Byte[] ackbuf = new byte[4];
								ackbuf[0] = 0;
								ackbuf[1] = 4;
								ackbuf[2] = State.BlockIDByte1;
								ackbuf[3] = State.BlockIDByte2;
								this.Send(RemoteEndPoint,ackbuf);
							}//end ack if

               
						} //end cycle if

					} // end closed if

                } // end State null if
                else
                {
					//  Handle the client/server connection timeout
					if (TimeoutCounter > this.Timeout) 
					{
						AddMsg(Level.Verbose, ident.ToString() + ": Stopping listener because no active sessions for timeout peroid.");
						StopListener();
					} //end if
					else 
						TimeoutCounter++;
                }
                
            } // End lock

			AddMsg (Level.Debug, ident.ToString() + ": Process CheckStates timer callback finished " + DateTime.Now.ToString());

        } // end checkstates method

        /// <summary>
        /// The reason for the loop in this method is that each time the ReceiveFrom method of the socket is called
        /// the EndPoint must be reset to IPAny otherwise the results will not be useful, which means that we must
        /// reset the endpoint out of the loop or the socket will never be able to successfully exit the loop.
        /// </summary>
        private void StartReceive() 
        {
			
            while (Loop) 
            {
				bool bReceived = false;
                Byte[] ReceivedBytes = new Byte[MaxRecvSize]; 
                EndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Any,0);

                AddMsg(Level.Verbose, "Waiting for datagram...");
                
                int NumReceivedBytes = 0;

                try
                {
                    NumReceivedBytes = mySocket.ReceiveFrom(ReceivedBytes, ref RemoteEndPoint);
					bReceived = true;
                }
                catch(Exception e)
                {
					// The exception that is thrown when the end point is closed while listening
					// is 10004, it is ignored.
					if (e.GetType().FullName == "System.Net.Sockets.SocketException" 
						&& ((SocketException)e).ErrorCode != 10004)
					{
						// Only show the exception if the service is 
						// still loooping, i.e. the client hasn't force
						// stopped the server or there was some other unusual stop
						if(Loop)
						{
							AddMsg(Level.Info, "An error occurred while trying receive a packet");
							AddMsg(Level.Verbose, "Handled receive packet exception: " + e.Message);
							AddMsg(Level.Debug,"Handled receive packet exception at: " + e.StackTrace);
						}
						StopListener();
					}
                }

                if (bReceived) 
                {
					IPEndPoint remid = (IPEndPoint)RemoteEndPoint;

                    AddMsg(Level.Verbose, "Received datagram from " + remid.Address.ToString() + ":" + remid.Port);
					bool LetThemIn=true;
					if (ClientMode)
					{
						AddMsg(Level.Debug,"Entered ClientMode");
						LetThemIn = false;
						bool bfirst=false;
						try
						{
							IPAddress chost = IPAddress.Parse(ClientHost);
							bfirst = true;
							if(remid.Address.Equals(chost))
							{
								LetThemIn=true;
							}
						}
						catch
						{
							AddMsg(Level.Debug,"ClientHost \"" + ClientHost + "\" was not an IP address");
						}
						if(!bfirst)
						{
							// A failed lookup lets no one in, the loop goes on
							IPAddress [] hosts = new IPAddress[0];
							try{hosts = Dns.GetHostAddresses(ClientHost);}catch(SocketException){}
							foreach(IPAddress h in hosts)
							{
								if(h.Equals(remid.Address))
								{
									LetThemIn=true;
								}
							}
						}
					}
					if(LetThemIn)
						this.ProcessDatagram(ReceivedBytes,NumReceivedBytes,remid);

                }  // bReceived if
            } // loop

        } // End StartReceive

        /// <summary>
        /// This method handles parsing a datagram that has been received and preparing a response for client/sender
        /// </summary>
        public void ProcessDatagram(Byte[] ReceivedBytes, int NumBytesReceived, IPEndPoint RemoteEndPoint) 
        {
            // get the opcode for the incoming datagram
            int opcode = ReceivedBytes[1];

            string endPointString = RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port;
                    
			// log that we found the opcode
            AddMsg(Level.Verbose, ident.ToString() + ": Found Opcode " + opcode.ToString() + " from " + endPointString);

            // See if a TID already exist for the above three pieces of information
            bool Match = true;
            lock(CurrStatesLock) 
                Match = CheckForExistingTID(RemoteEndPoint);
				
            string[] FoundOptions;
            switch (opcode) 
            {
                case 1: // RRQ Request
                    // Check if this TFTPServer instance does allow RRQ instances and if the transfer is legal
                    if (this.AllowRRQ && NumBytesReceived <= 516) 
                    {
                        lock(CurrStatesLock) {

							AddMsg(Level.Verbose, ident.ToString() + ": Processing RRQ from " + endPointString);

                            // Find the options used in this RRQ request
                            FoundOptions = FindOptions(ReceivedBytes,NumBytesReceived);

                            // If we are checking state and we match an existing state, then send an error
                            if (this.RRQWRQStateCheck && Match) 
                            {
								AddMsg(Level.Verbose, ident.ToString() + ": Sending unknown error generated in RRQ because of TID check to " + endPointString);
                                this.SendUnknownError(RemoteEndPoint);
                                State.Close();

                            } // End Check
                            // If the existing TID does not match, the file lies within the served directory and the type matches one
                            // we accept then we can create a new state, otherwise send an error
                            else if (!Match && FoundOptions.Length > 1 && FoundOptions[0]!="" && (FoundOptions[1] == "octet" || FoundOptions[1] == "netascii") && IsWithinServedDirectory(FoundOptions[0])) 
                            {
                                // Our application/transfer level block size is 512 by default
                                State = CreateNewState(RemoteEndPoint,opcode,FoundOptions[0],FoundOptions[1],DefaultBlockSize);

                                // Send an OACK if the packet includes options
                                if (SendOptions(FoundOptions,State,RemoteEndPoint) ) 
                                {
                                    byte[] SendBytes = new byte[0];
                                    try 
                                    {
                                        SendBytes = State.GetData(0,0);

                                        // Create the first packet that contains the first block of data in a tftp transfer
                                        byte[] resparray = new byte[SendBytes.Length+4];
                                        SendBytes.CopyTo(resparray,4);
                                        resparray[1] = 0x03; // opcode 3 = data
                                        resparray[3] = 0x01; // our first block is 1, we know we have it because 
                                        // we called GetData with 0,0 above and the only failure 
                                        // on the first call of GetData is an IO exception.
                                        AddMsg(Level.Verbose, ident.ToString() + ": Sending first data to " + endPointString);

                                        Send(RemoteEndPoint,resparray);
                                    }
                                    catch(IOException e) 
                                    {
                                        State.ErrorOccurred = true;
                                        if(e.Message.ToLower().Contains("could not find"))
                                        {
                                            AddMsg(Level.Info,e.Message + " requested by " + endPointString);
                                            State.ErrorMsg = e.Message + " requested by " + endPointString;
                                        }
                                        else
                                        {
                                            AddMsg(Level.Info,"A problem occurred during a read request from " + endPointString);
                                            State.ErrorMsg = "A problem occurred during a read request from " + endPointString;
                                        }
										AddMsg(Level.Verbose,"Handled RRQ file exception: " + e.Message);
										AddMsg(Level.Debug,"Handled RRQ file exception: " + e.StackTrace);
                                        // File not found
                                        this.Send(RemoteEndPoint,this.Error1);
                                        State.Close();
                                    }
                                } else 
                                {
									AddMsg(Level.Verbose, ident.ToString() + ": Sending tftp error 8 generated in RRQ to " + endPointString);
                                    // Option not accepted
                                    this.Send(RemoteEndPoint,this.Error8);
                                    State.ErrorOccurred = true;
                                    State.ErrorMsg = "An error occured while processing TFTP options from " + endPointString;
                                    State.Close();
                                }
                                
                            } else 
                            {
								AddMsg(Level.Verbose, ident.ToString() + ": Sending unknown error generated in RRQ to " + endPointString);
                                // undefined, not for use in this implementation
                                if (State != null)
                                {
                                    State.ErrorOccurred = true;
                                    State.ErrorMsg = "An unknown error occured while processing a write request from " + endPointString;
                                }
                                this.SendUnknownError(RemoteEndPoint);
                                if (State != null)
                                    State.Close();
                            }
                        }
                    } else 
                    {
                        this.Send(RemoteEndPoint,this.Error2);
                    } // End AllowRRQ If, NumBytesReceived If.
                    
                    break;

                case 2: // WRQ Request 
                    // Check if this TFTPServer instance does allow WRQ instances and if the transfer is legal
                    if (this.AllowWRQ && NumBytesReceived <= 516) 
                    {
                        lock(CurrStatesLock) 
                        {
							AddMsg(Level.Verbose, ident.ToString() + ": Processing WRQ from " + endPointString);

                            // Find the options used in this WRQ request
                            FoundOptions = FindOptions(ReceivedBytes,NumBytesReceived);

                            // If we are checking state and we match an existing state, then send an error
                            if (this.RRQWRQStateCheck && Match) 
                            {
								AddMsg(Level.Verbose, ident.ToString() + ": Sending unknown error generated in WRQ to " + endPointString);
                                this.SendUnknownError(RemoteEndPoint);
                                State.Close();

                            } // End Check
                            // If the existing TID does not match, the file lies within the served directory and the type matches one
                            // we accept then we can create a new state, otherwise send an error
                            else if (!Match && FoundOptions.Length > 1 && FoundOptions[0]!="" && (FoundOptions[1] == "octet" || FoundOptions[1] == "netascii") && IsWithinServedDirectory(FoundOptions[0])) 
                            {
                                // Our application/transfer level block size is 512 by default
                                State = CreateNewState(RemoteEndPoint,opcode,FoundOptions[0],FoundOptions[1],DefaultBlockSize);

                                // Send an OACK if the packet includes options
                                if (SendOptions(FoundOptions,State,RemoteEndPoint) ) 
                                {
                                    // If we didn't send an OACK then we need to send the first ACK in the WRQ process
                                    if(!sentOACK)
                                    {
										AddMsg(Level.Verbose, ident.ToString() + ": Sending ACK for WRQ to " + endPointString);
                                        // Send an ack
                                        Send(RemoteEndPoint,new byte[4] {0x00,0x04,0x00,0x00});
                                    }
                                }
                                else 
                                {
                                    // Option not accepted
									AddMsg(Level.Verbose, ident.ToString() + ": Sending tftp error 8 generated in RRQ to " + endPointString);
                                    this.Send(RemoteEndPoint,this.Error8);
                                    State.ErrorOccurred = true;
                                    State.ErrorMsg = "An error occured while processing TFTP options from " + endPointString;
                                    State.Close();
                                }
                            }
                            else 
                            {
                                // undefined, not for use in this implementation
								AddMsg(Level.Verbose, ident.ToString() + ": Sending unknown error generated in WRQ to " + endPointString);
                                if (State != null)
                                {
								    State.ErrorOccurred = true;
                                    State.ErrorMsg = "An unknown error occured while processing a write request from " + endPointString;
                                }
                                this.SendUnknownError(RemoteEndPoint);
                            }
                        }
                    } else 
                    {
                        this.Send(RemoteEndPoint,this.Error2);
                    } // End AllowWRQ If, NumBytesReceived If.
                    
                    break;
                    
                
                case 3: // Data packet
					AddMsg(Level.Verbose, ident.ToString() + ": Processing DATA for block " + ReceivedBytes[3] + " from " + endPointString);
                    if (Match) 
                    {
                        // Check if a client took a legal sized packet and changed it to an illegal size packet, or sent one
                        // too short for its header
                        if (NumBytesReceived >= 4 && NumBytesReceived <= State.BlockSize + 4) 
                        {
                            try 
                            {
                                // If the blcok number is one and is our first data packet, lets check if the blocksize option is set by this connection, if
                                // so, then we accept the options.  We will use the per transfer block size not the per server block size
                                if (ReceivedBytes[2] == 0 && ReceivedBytes[3] == 1) 
                                {
                                    if (State.BlocksizeOption || State.TimeoutOption) 
                                    {
                                        AddMsg(Level.Debug,ident.ToString() + ": Got a data packet so options were accepted");
                                        lock(CurrStatesLock) 
                                        {
                                            if (State.BlocksizeOption)
                                                State.BlocksizeOptionACK = true;

                                            if (State.TimeoutOption)
                                                State.TimeoutOptionACK = true;
                                        } // End lock
                                    } // End if
                                }
                                    
								AddMsg(Level.Verbose, ident.ToString() + ": Starting to write DATA received form " + endPointString);

								// The user data starts at the 5th index
								byte[] Write = new byte[NumBytesReceived-4];
								Array.ConstrainedCopy(ReceivedBytes, 4, Write, 0, NumBytesReceived-4);
                                lock(CurrStatesLock) 
								{
									State.WriteData(Write,ReceivedBytes[2],ReceivedBytes[3]);
                                    State.BlockIDByte1 = ReceivedBytes[2];
                                    State.BlockIDByte2 = ReceivedBytes[3];
                                }
								AddMsg(Level.Verbose, ident.ToString() + ": Sending ACK for DATA to " + endPointString);

								// Send the ACK
								Send(RemoteEndPoint, new byte[] {0x00,0x04,ReceivedBytes[2],ReceivedBytes[3]});
                                        
								// Lets kill the session if we just received a block less than the transfer block size, we know now
								// we are done
								// Mutex the state with the socket loop, we don't want to change
								// the session midway through processing a command
								lock(CurrStatesLock)
								{
									if(NumBytesReceived - 4 < State.BlockSize) 
									{
                                        long timetaken = (State.StopTransferTicks - State.StartTransferTicks)/10000000;
                                        //Log file had been received
                                        long bytespesec;
                                        //the timetaken could be
                                        if(timetaken>0)
                                            bytespesec = State.Filesize/timetaken;
                                        else
                                            bytespesec = State.Filesize;

                                        AddMsg(Level.Info,"Successfully received file " + State.Filename + " (" + 
                                            State.Filesize + " bytes) from " + 
                                            State.RemoteIPAddress + " in " +
                                            timetaken + " seconds (" + bytespesec + " bytes/sec).");
										State.Close();
										this.StopListener();
									}
                                
								} // End mutex

							}
							catch(IOException e) 
							{
								// There was an error while trying to write to the file
								AddMsg(Level.Info,"A problem occurred while trying to write to the file from " + endPointString);
								AddMsg(Level.Verbose,"Handled DATA exception: " + e.Message);
								AddMsg(Level.Debug,"Handled DATA exception: " + e.StackTrace);
								this.Send(RemoteEndPoint,this.Error1);
								lock(CurrStatesLock)
								{
									State.ErrorOccurred = true;
									State.ErrorMsg = "A problem occurred while trying to write to the file from " + endPointString;
									State.Close();
								}

							} // End catch IOException
                        }
                        else 
                        {
                            // This client decided to not send us the correct sized packets per the is different than the size they
                            // negotiated during connection setup through the options settings, so we will ignore the packet completly
                            // as it is bogus
                            AddMsg(Level.Info,endPointString + " sent us a data packet of a size we did not expect, dropping packet.");
                            return;

                        } // End Size IF

                    }
                    else 
                    {
						AddMsg(Level.Verbose, ident.ToString() + ": Sending ERR because we found no TID for " + endPointString);
						lock(CurrStatesLock)
						{
							if(State != null)
							{
								State.ErrorOccurred = true;
								State.ErrorMsg = "Could not find an existing session for TFTP request";
							}
						}//end if
                        // Unknown TID
                        this.Send(RemoteEndPoint,this.Error5);
                        
                    }
                    break;
                    
                case 4: // ACK packet, lets send the next Data packet

						AddMsg(Level.Verbose,"Processing ACK for block " + ReceivedBytes[3] + " from " + endPointString);
						if(Match)
						{
							lock(CurrStatesLock)
							{

								if(State.SentRecvLastBlock)
								{
                                    long timetaken = (State.StopTransferTicks - State.StartTransferTicks)/10000000;
                                    //Log file had been received
                                    long bytespesec;
                                    //the timetaken could be
                                    if(timetaken>0)
                                        bytespesec = State.Filesize/timetaken;
                                    else
                                        bytespesec = State.Filesize;

                                    AddMsg(Level.Info,"Successfully sent file " + State.Filename + " (" + 
                                        State.Filesize + " bytes) to " + 
                                        State.RemoteIPAddress + " in " +
                                        timetaken + " seconds (" + bytespesec + " bytes/sec).");
                                    
                                    AddMsg(Level.Verbose,"Removing state for " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
									State.Close();
									StopListener();
								}
								else
								{
									if(ReceivedBytes[3]==0 && ReceivedBytes[4]==0)
									{
										if(State.BlocksizeOption || State.TimeoutOption)
										{
											AddMsg(Level.Debug,ident.ToString() + ": Got an ACK so options were accepted");
											if(State.BlocksizeOption)
												State.BlocksizeOptionACK = true;
											if(State.TimeoutOption)
												State.TimeoutOptionACK = true;
										}
									}
									
									// Send the next block of the file
									SendNextDataDatagram(ReceivedBytes,RemoteEndPoint,endPointString);
									break;
								}
							}
						}
						else
						{
							// Unknown TID
							AddMsg(Level.Verbose, ident.ToString() + ": Sending error generated in ACK to " + endPointString);
							this.Send(RemoteEndPoint,this.Error5);
							if(Match)
							{
								lock(CurrStatesLock)
								{
									State.Close();
								}
							}
						}
						break;

                case 5: // ERROR packet
                    lock(CurrStatesLock) 
                    {
                        if (State != null)
                            State.ErrorOccurred = true;
                    }
                    ArrayList Bytes = new ArrayList(5);
                    // The error message has to be one byte smaller than the packet size without the packet size header and the packet digit
                    for (int count = 4;count<NumBytesReceived;count++) 
                    {
                        // If we find a zero lets kill the datagram
                        if(ReceivedBytes[count]==0) 
                        {
                            break;
                        } else 
                        {
                            Bytes.Add(ReceivedBytes[count]);
                        }
                    }
                    
                    string Msg = Encoding.ASCII.GetString((byte[])Bytes.ToArray(typeof(byte)));
                    lock(CurrStatesLock) 
                    {
                        if (State != null)
                            State.ErrorMsg = "Received TFTP error message \"" + Msg + "\" from " + endPointString;
                    }
                    AddMsg(Level.Info,"Received TFTP error message \"" + Msg + "\" from " + endPointString);
                    StopListener();
                    if (Match) 
                    {
                        lock(CurrStatesLock) 
                        {
                            State.Close();
                        }
                    }
                    break;
                case 6: // Received FOACK
                    FoundOptions = FindOptions(ReceivedBytes,NumBytesReceived);

                    if (this.AllowOptions && FoundOptions.Length > 2) 
                    {
                        try 
                        {
                            for (int optionIndex = 2; optionIndex < FoundOptions.Length; optionIndex += 2) 
                            {
                                switch (FoundOptions[optionIndex].ToLower()) 
                                {
                                    case "multicast":
                                        break;
                                    case "sbroadcast":
                                        break;
                                    case "tsize":
										// Mutex the state with the socket loop, we don't want to change
										// the session midway through processing a command
										lock(CurrStatesLock)
										{
											State.TransferSizeOption = true;
										}
                                        break;
                                    case "timeout":
										// Mutex the state with the socket loop, we don't want to change
										// the session midway through processing a command
										lock(CurrStatesLock)
										{
											State.TimeoutOptionACK = true;
										}
                                        break;
                                    case "blksize":
										// Mutex the state with the socket loop, we don't want to change
										// the session midway through processing a command
										lock(CurrStatesLock)
										{
											State.BlocksizeOptionACK = true;
										}
                                        break;
                                    default:
                                        AddMsg(Level.Debug,"Found unknown option: " + FoundOptions[optionIndex]);
                                        break;
                                }
                            }
                        } 
                        catch (Exception e) 
                        {
                            AddMsg(Level.Warning,"A problem occurred when parsing the received packet");
							AddMsg(Level.Verbose,"Handled exception in oack : " + e.Message);
							AddMsg(Level.Debug,"Handled oack exception: " + e.StackTrace);
                        }
					}//end if
					if (this.ClientMode && this.PutClientMode)
					{
						// Send the next block of the file
						SendNextDataDatagram(new byte[]{0,0,0,0},RemoteEndPoint,endPointString);
						break;
					}
                    break;
                default:
						AddMsg(Level.Verbose, ident.ToString() + ": Sending error4 generated in default case " + endPointString);
                        this.Send(RemoteEndPoint,this.Error4);
                        StopListener();
                    break;
            }
        }//end ProcessDatagram

        /// <summary>
        /// Sends the next data datagram in the sequence of datagrams for a given TFTP Transfer
        /// </summary>
        private void SendNextDataDatagram(Byte[] ReceivedBytes,IPEndPoint RemoteEndPoint,string EndPointString) 
        {
            try 
            {
                // Check if we are done sending all blocks
                byte[] SendBytes = State.GetData(ReceivedBytes[2],ReceivedBytes[3]);
            
                byte[] resparray = new byte[SendBytes.Length+4];
                SendBytes.CopyTo(resparray,4);
                resparray[1] = 0x03; // opcode 3 = data
                // Add the Block ID to the response data, which is used by the client to respond with an ACK
                resparray[2] = State.BlockIDByte1;
                resparray[3] = State.BlockIDByte2;
                                                
                // Send the next data block
				AddMsg(Level.Verbose, ident.ToString() + ": Sending bytes to " + EndPointString);

				Send(RemoteEndPoint,resparray);

            }
            catch(IOException e) 
            {
                AddMsg(Level.Info,"A problem occurred while trying to read the file and send to " + EndPointString);
                AddMsg(Level.Info, e.Message);
				AddMsg(Level.Verbose, "Handled ACK exception: " + e.Message);
				AddMsg(Level.Debug, "Handled ACK exception: " + e.StackTrace);
                // File not found
                this.Send(RemoteEndPoint,this.Error1);
                State.Close();
                StopListener();
            }
        }//end SendNextDataDatagram

		/// <summary>
		/// Sends data as an asynchronous callback when available
		/// </summary>
		private void Send(IPEndPoint RemoteEndPoint, byte[] Data)
		{
			try
			{
                mySocket.BeginSendTo(Data,0,Data.Length,SocketFlags.None,RemoteEndPoint,new AsyncCallback(this.SendCallback),mySocket);
			}
			catch(Exception e)
			{
				AddMsg(Level.Info, "A problem occurred while trying to send a packet to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port.ToString());
				AddMsg(Level.Verbose, "Handled exception in send : " + e.Message);
				AddMsg(Level.Debug,"Handled RRQ file exception: " + e.StackTrace);
			}

		} // end send

        /// <summary>
        /// This method will be used to send an unkwon error to a client when the tftpserver component gets messed up about what it is supposed to do
        /// </summary>
        private void SendUnknownError(IPEndPoint RemoteEndPoint)
        {
                this.Send(RemoteEndPoint,this.ErrorUnknown);
        }//end SendUnknownError
        
        /// <summary>
        /// Determines if the new request received matches the remote and local addresses and ports held in the current state
        /// </summary>
        private bool CheckForExistingTID(IPEndPoint RemoteEndPoint) 
        {
            bool Match = false;
            // If someone send multiple request only the first one will apply and others will an 
            // error packet with an unknown TID
            if (State != null) {

				// For normal processing of client/server
				if(ClientMode && RemoteEndPoint.Address.ToString() == State.RemoteIPAddress && myEndpoint.Address.ToString() == State.LocalIPAddress && myEndpoint.Port==State.LocalPortNumber)
				{
					State.Timestamp = DateTime.Now.Ticks;
					Match=true;
					State.RemotePortNumber = RemoteEndPoint.Port;
				}
				else if (RemoteEndPoint.Address.ToString() == State.RemoteIPAddress && RemoteEndPoint.Port == State.RemotePortNumber && myEndpoint.Address.ToString() == State.LocalIPAddress && myEndpoint.Port==State.LocalPortNumber) 
                {
                    State.Timestamp = DateTime.Now.Ticks;
                    Match = true;
                } // End match if

            } // End if for null
            return Match;
        }//end CheckForExistingTID

        /// <summary>
        /// This method will create the appropriate state for a recently parsed, valid datagram where the state doesn't already exist
        /// </summary>
        private TFTPState CreateNewState(IPEndPoint RemoteEndPoint, int CurrOpcode, string filename, string type, int BlockSize) 
        {
			return new TFTPState(this.myEndpoint.Address, this.myEndpoint.Port, RemoteEndPoint.Address, 
				RemoteEndPoint.Port,CurrOpcode, filename, type,this.FullPath,this.AllowWRQOverwrite,
                                 this.ResendInterval,this.Timeout,this.ClientMode,BlockSize);

        }//end CreateNewState

        /// <summary>
        /// Resolves a host name or IP literal to its first address of the given family; a name that does not resolve throws
        /// </summary>
        internal static IPAddress HostAddress(string Host, AddressFamily Family)
        {
            return Array.Find(Dns.GetHostAddresses(Host), ip => ip.AddressFamily == Family);
        }//end HostAddress

        public TFTPState CurrState
        {
            get { return State; }
        }

        /// <summary>
        /// Determines if the requested file name resolves to a location inside the directory files are served out of
        /// </summary>
        private bool IsWithinServedDirectory(string filename)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(this.FullPath) ? "." : this.FullPath);
                string target = Path.GetFullPath(Path.Combine(basePath, filename));
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method is used to finish the asynchronous sending operations
        /// </summary>
        private void SendCallback(IAsyncResult result)
        {
            try
            {
				((Socket)result.AsyncState).EndSendTo(result);
            }
            catch (ObjectDisposedException)
            {
				// This code is in here because if I call stop listener explicitly I ignore this exception.
				// but if the TFTP client kills the connection I do not have a chance to check state and
				// exit the connection, so the client will block on this method.
            }
            catch (SocketException)
            {
				// A send that failed is not retried here; the transfer's resend or timeout deals with it.
            }

		} // end SendCallback

		/// <summary>
		/// This method is used to determine the options present in a TFTP packet received by this server.  It splits the
		/// packet, starting after the opcode, into the zero terminated strings it contains and returns them in order.
		/// 
		/// Example: options[0] = filename, options[1] = mode
		///	options[2] = blksize; options[3] = 1428; options[4] = timeout; options[5] = 5; options[6] = tsize; options[7] = 0
		/// </summary>
		private string[] FindOptions (Byte[] ReceivedBytes, int NumReceivedBytes)
		{
			ArrayList result = new ArrayList(5); // size based on guess at maximum number of options to be used
			ArrayList Bytes = new ArrayList(10); 
			// First 2 bytes are the opcode and the first options should start on the 3rd byte (index 2)
			for (int i = 2;i<NumReceivedBytes;i++) 
			{
				// Check if we are at the end of an option or the end of all options
				if(ReceivedBytes[i]==0) 
				{  
					// Now copy the bytes we were saving as one of the options into that options position
					result.Add(Encoding.ASCII.GetString((byte[])Bytes.ToArray(typeof(byte))));
					Bytes.Clear();
				} 
				else // This is the body of an option, keep adding to the options
				{
					Bytes.Add(ReceivedBytes[i]);
				}
			} // end for
			// Return our options array
			return (string[])result.ToArray(typeof(string));
		}//end FindOptions

        /// <summary>
        /// This method takes a string array of options that were contained in the TFTP options area and iterates through the options in
        /// order to set up the sate for this TFTP transfer. If an OACK packet is generated it is sent to the client and the
        /// sentOACK field is set, so that we dont have to send an ACK in response to a WRQ packet.
        /// 
        /// The purpose of this method is to set up the state for a TFTP transfer based on the options in the initial packet sent by
        /// the client.
        /// </summary>
        private bool SendOptions (string[] FoundOptions, TFTPState ChkState, IPEndPoint RemoteEndPoint)
        {
            // Assume we did not send an OACK initially
            bool OACKSent = false;
            
            if (this.AllowOptions && FoundOptions.Length > 2) 
            {
                // Use this arraylist to hold all the data we are currently going to send
                ArrayList MyBytes = new ArrayList(20);


                try 
                {
                    // Add the opcode for the OACK binary response
                    MyBytes.Add(Convert.ToByte(0));
                    MyBytes.Add(Convert.ToByte(6));
                    // Determine if the client sent us any options that we can and should respond to
                    for (int optionIndex = 2;optionIndex<FoundOptions.Length;optionIndex += 2) 
                    {
                        string cOption = FoundOptions[optionIndex].ToLower();
                    
                        switch (cOption) 
                        {
                            case "tsize": // Transfer SIze option
								AddMsg(Level.Verbose, "Found tsize option");
                                if(State.Filesize>0)
                                {
                                    State.TransferSizeOption = true;
                                    MyBytes.Add(Convert.ToByte('t'));
                                    MyBytes.Add(Convert.ToByte('s'));
                                    MyBytes.Add(Convert.ToByte('i'));
                                    MyBytes.Add(Convert.ToByte('z'));
                                    MyBytes.Add(Convert.ToByte('e'));
                                    MyBytes.Add(Convert.ToByte(0));
                                    byte[] OACK_Size = Encoding.ASCII.GetBytes(this.State.Filesize.ToString());
                                    for(int size = 0;size<OACK_Size.Length;size++)
                                    {
                                        MyBytes.Add(OACK_Size[size]);
                                    }
                                    MyBytes.Add(Convert.ToByte(0));
                                    OACKSent = true;    // we will send the OACK as a result of the options in this datagram
                                    if (!ClientMode && State.TransferType=="write")
                                    {
									    // Get the total file length and save it here, since the client gives us the byte length [tsize 100]
										State.FileLength = Convert.ToInt32(FoundOptions[optionIndex+1]);
									}
                                    AddMsg(Level.Debug,"sending tsize = " + State.Filesize);
                                    AddMsg(Level.Debug,"Setup tsize reponse");
                                } //end if
                                break;
                            case "timeout":
								AddMsg(Level.Verbose, "Found timeout option");
                                int timeout_option = Convert.ToInt32(FoundOptions[optionIndex + 1]);
                                AddMsg(Level.Debug,"Timeout = " + timeout_option);
                                if(timeout_option >= 1 && timeout_option <=255) 
                                {
									State.ResendIntervalSeconds = timeout_option;
									State.TimeoutOption = true;
                                    State.TimeoutOptionACK = true;
									MyBytes.Add(Convert.ToByte('t'));
									MyBytes.Add(Convert.ToByte('i'));
									MyBytes.Add(Convert.ToByte('m'));
									MyBytes.Add(Convert.ToByte('e'));
									MyBytes.Add(Convert.ToByte('o'));
									MyBytes.Add(Convert.ToByte('u'));
									MyBytes.Add(Convert.ToByte('t'));
									MyBytes.Add(Convert.ToByte(0));
									byte[] OACK_Timeout = Encoding.ASCII.GetBytes(timeout_option.ToString());
									for(int timeval = 0;timeval<OACK_Timeout.Length;timeval++)
									{
										MyBytes.Add(OACK_Timeout[timeval]);
									}
									MyBytes.Add(Convert.ToByte(0));
									AddMsg(Level.Debug,"Setup timeout reponse");
									OACKSent = true;    // we will send the OACK as a result of the options in this datagram
                                }
                                break;
                            case "blksize": // Allow the server to adjust the size of the messages sent to receive whole blocks of data
								AddMsg(Level.Verbose,"Found blksize option");
								int blksize_option = Convert.ToInt32(FoundOptions[optionIndex + 1]);
								AddMsg(Level.Debug,"Blksize option = " + blksize_option);
								if(blksize_option >= 8 && blksize_option <= 65464) 
								{
									State.BlocksizeOption = true;
                                    State.BlocksizeOptionACK = true;
									State.BlockSize = blksize_option;

									MyBytes.Add(Convert.ToByte('b'));
									MyBytes.Add(Convert.ToByte('l'));
									MyBytes.Add(Convert.ToByte('k'));
									MyBytes.Add(Convert.ToByte('s'));
									MyBytes.Add(Convert.ToByte('i'));
									MyBytes.Add(Convert.ToByte('z'));
									MyBytes.Add(Convert.ToByte('e'));
									MyBytes.Add(Convert.ToByte(0));
									byte[] OACK_BLKSIZE = Encoding.ASCII.GetBytes(blksize_option.ToString());
									for(int blk = 0;blk<OACK_BLKSIZE.Length;blk++)
									{
										MyBytes.Add(OACK_BLKSIZE[blk]);
									}
									MyBytes.Add(Convert.ToByte(0));
									AddMsg(Level.Debug,"Setup blksize reponse");
									OACKSent = true;    // we will send the OACK as a result of the options in this datagram

                                }
                                break;
                            case "multicast":
								AddMsg(Level.Verbose,"Found multicast option");
                                break;
                            case "sbroadcast":
								AddMsg(Level.Verbose,"Found sbroadcast option");
								break;
                            default:
                                AddMsg(Level.Debug,"Found unknown option: " + FoundOptions[optionIndex]);
                                break;
                        }
                    }
                    // End option lookup

                    if (OACKSent) 
                    {   
                        // Lets send the OACK to the client to finish off the setup, it will need to respond
                        // to this OACK
						AddMsg(Level.Verbose, "Sending OACK to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port);
 
                        Send(RemoteEndPoint,(byte[])MyBytes.ToArray(typeof(byte)));

						this.sentOACK = true;

                    }

                } 
                catch (Exception e) 
                {
                    OACKSent = false;
                    this.sentOACK = false;
                    AddMsg(Level.Warning,"A problem occurred when parsing the received packet");
					AddMsg(Level.Verbose,"Handled exception in send : " + e.Message);
					AddMsg(Level.Debug,"Handled RRQ file exception: " + e.StackTrace);
                }
			} else 
			{
				OACKSent = true;
			}
			
			return OACKSent;

        }//end SendOptions

        /// <summary>
        /// Uses a TFTP client to get a file from a remote host.
        /// </summary>
        public void GetFile(string Host, int Port, string Filename,bool Filesize, int Timeout, int TransferSize)
        {
			this.ClientMode = true;
			this.ClientHost = Host;
            IPEndPoint RemoteEndPoint = new IPEndPoint(HostAddress(Host, myEndpoint.Address.AddressFamily),Port);

            ArrayList MyBytes = new ArrayList(20);
            MyBytes.Add(Convert.ToByte(0));
            MyBytes.Add(Convert.ToByte(1));

                    
            foreach(byte Char in Encoding.ASCII.GetBytes(Filename))
            {
                MyBytes.Add(Char);
            }
                    
            MyBytes.Add(Convert.ToByte(0));
				
            MyBytes.Add(Convert.ToByte('o'));
            MyBytes.Add(Convert.ToByte('c'));
            MyBytes.Add(Convert.ToByte('t'));
            MyBytes.Add(Convert.ToByte('e'));
            MyBytes.Add(Convert.ToByte('t'));
            MyBytes.Add(Convert.ToByte(0));

            if(Filesize)
            {
                MyBytes.Add(Convert.ToByte('t'));
                MyBytes.Add(Convert.ToByte('s'));
                MyBytes.Add(Convert.ToByte('i'));
                MyBytes.Add(Convert.ToByte('z'));
                MyBytes.Add(Convert.ToByte('e'));
                MyBytes.Add(Convert.ToByte(0));

                MyBytes.Add(Convert.ToByte('0'));
                MyBytes.Add(Convert.ToByte(0));

            }
            if(TransferSize != DefaultBlockSize)
            {
                MyBytes.Add(Convert.ToByte('b'));
                MyBytes.Add(Convert.ToByte('l'));
                MyBytes.Add(Convert.ToByte('k'));
                MyBytes.Add(Convert.ToByte('s'));
                MyBytes.Add(Convert.ToByte('i'));
                MyBytes.Add(Convert.ToByte('z'));
                MyBytes.Add(Convert.ToByte('e'));
                MyBytes.Add(Convert.ToByte(0));

                string s = TransferSize.ToString();
                for(int i=0;i<s.Length;i++)
                {
                    MyBytes.Add(Convert.ToByte(s[i]));
                }
                MyBytes.Add(Convert.ToByte(0));
            }

            // The timeout option is only sent when it differs from 1
            if(Timeout != 1)
            {
                MyBytes.Add(Convert.ToByte('t'));
                MyBytes.Add(Convert.ToByte('i'));
                MyBytes.Add(Convert.ToByte('m'));
                MyBytes.Add(Convert.ToByte('e'));
                MyBytes.Add(Convert.ToByte('o'));
                MyBytes.Add(Convert.ToByte('u'));
                MyBytes.Add(Convert.ToByte('t'));
                MyBytes.Add(Convert.ToByte(0));

                string s = Timeout.ToString();
                for(int i=0;i<s.Length;i++)
                {
                    MyBytes.Add(Convert.ToByte(s[i]));
                }
                MyBytes.Add(Convert.ToByte(0));
            }

			AddMsg(Level.Info,"Sending get request for file " + Filename + " to " + Host + ":" + Port);

			// The state must exist before the request leaves, the answer can come at once
			State = CreateNewState(RemoteEndPoint,2,Filename,"octet",TransferSize);

			Send(RemoteEndPoint,(byte[])MyBytes.ToArray(typeof(byte)));

        }//end GetFile
        /// <summary>
        /// Uses a TFTP client to put a file to a remote host.
        /// </summary>
        public void PutFile(string Host, int Port, string Filename,bool Filesize, int Timeout, int TransferSize)
        {
			string filename = Filename;
			System.IO.FileInfo checkfile = new System.IO.FileInfo(Filename);

			if(checkfile.Exists)
			{
				// Make sure the filename doesn't contain the directory name
				int lastSlash  = Filename.LastIndexOf('\\');
				if(lastSlash >= 0)
				{
					// Directory stuff is in the path, lets clean it out for the send operation
					this.FullPath = Filename.Substring(0,lastSlash);
					filename = Filename.Substring(lastSlash+1);
				}
				this.ClientMode = true;
				this.PutClientMode=true;
				this.ClientHost = Host;

				IPEndPoint RemoteEndPoint = new IPEndPoint(HostAddress(Host, myEndpoint.Address.AddressFamily),Port);

				ArrayList MyBytes = new ArrayList(20);
				MyBytes.Add(Convert.ToByte(0));
				MyBytes.Add(Convert.ToByte(2));

                    
				foreach(byte Char in Encoding.ASCII.GetBytes(filename))
				{
					MyBytes.Add(Char);
				}
                    
				MyBytes.Add(Convert.ToByte(0));
				
				MyBytes.Add(Convert.ToByte('o'));
				MyBytes.Add(Convert.ToByte('c'));
				MyBytes.Add(Convert.ToByte('t'));
				MyBytes.Add(Convert.ToByte('e'));
				MyBytes.Add(Convert.ToByte('t'));
				MyBytes.Add(Convert.ToByte(0));

				if(Filesize)
				{
					MyBytes.Add(Convert.ToByte('t'));
					MyBytes.Add(Convert.ToByte('s'));
					MyBytes.Add(Convert.ToByte('i'));
					MyBytes.Add(Convert.ToByte('z'));
					MyBytes.Add(Convert.ToByte('e'));
					MyBytes.Add(Convert.ToByte(0));

					long fileLength = checkfile.Length;
					string s = fileLength.ToString();
					for(int i=0;i<s.Length;i++)
					{
						MyBytes.Add(Convert.ToByte(s[i]));
					}
					MyBytes.Add(Convert.ToByte(0));

				}
				if(TransferSize != DefaultBlockSize)
				{
					MyBytes.Add(Convert.ToByte('b'));
					MyBytes.Add(Convert.ToByte('l'));
					MyBytes.Add(Convert.ToByte('k'));
					MyBytes.Add(Convert.ToByte('s'));
					MyBytes.Add(Convert.ToByte('i'));
					MyBytes.Add(Convert.ToByte('z'));
					MyBytes.Add(Convert.ToByte('e'));
					MyBytes.Add(Convert.ToByte(0));

					string s = TransferSize.ToString();
					for(int i=0;i<s.Length;i++)
					{
						MyBytes.Add(Convert.ToByte(s[i]));
					}
					MyBytes.Add(Convert.ToByte(0));
				}

				// The timeout option is only sent when it differs from 1
				if(Timeout != 1)
				{
					MyBytes.Add(Convert.ToByte('t'));
					MyBytes.Add(Convert.ToByte('i'));
					MyBytes.Add(Convert.ToByte('m'));
					MyBytes.Add(Convert.ToByte('e'));
					MyBytes.Add(Convert.ToByte('o'));
					MyBytes.Add(Convert.ToByte('u'));
					MyBytes.Add(Convert.ToByte('t'));
					MyBytes.Add(Convert.ToByte(0));

					string s = Timeout.ToString();
					for(int i=0;i<s.Length;i++)
					{
						MyBytes.Add(Convert.ToByte(s[i]));
					}
					MyBytes.Add(Convert.ToByte(0));
				}

                checkfile = null;
				
				AddMsg(Level.Info,"Sending put request for file " + filename + " to " + Host);

				State = CreateNewState(RemoteEndPoint,1,filename,"octet",TransferSize);

				Send(RemoteEndPoint,(byte[])MyBytes.ToArray(typeof(byte)));
			}
			else
				AddMsg(Level.Info,"File " + Filename + " does not exist.");
        }//end PutFile

		#region Properties
        /// <summary>
        /// The status of this listen, whether it is looping (true) or has stopped listening (false)
        /// </summary>
        public bool IsListening
        {
            get { return Loop; }
        }

        #endregion
		private void FileAccess(string access)
		{
			switch(access)
			{
				case "No Access": AllowRRQ=false;
					AllowWRQ=false;
					AllowWRQOverwrite=false;
					break;
				case "Read Only": AllowRRQ=true;
					AllowWRQ=false;
					AllowWRQOverwrite=false;
					break;
				case "Write": AllowRRQ=false;
					AllowWRQ=true;
					AllowWRQOverwrite=false;
					break;
				case "Read and Write": AllowRRQ=true;
					AllowWRQ=true;
					AllowWRQOverwrite=false;
					break;
				case "Read and Overwrite": AllowRRQ=true;
					AllowWRQ=true;
					AllowWRQOverwrite=true;
					break;
			}
		}

		#region TFTP Error Packets
        /// <summary>
        /// TFTP Error Message "File not found" binary buffer - just 
        /// call s.Sendes a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error1 = new Byte[] { 0x00,0x05,
                                                         0x00,0x01,
                                                         0x46,0x69,
                                                         0x6c,0x65,
                                                         0x20,0x6e,
                                                         0x6f,0x74,
                                                         0x20,0x66,
                                                         0x6f,0x75,
                                                         0x6e,0x64,
                                                         0x2e,0x00 };


        
        /// <summary>
        /// TFTP Error Message "Access violation" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error2 = new Byte[] { 0x00,0x05,
                                                           0x00,0x02,
                                                           0x41,0x63,
                                                           0x63,0x65,
                                                           0x73,0x73,
                                                           0x20,0x76,
                                                           0x69,0x6f,
                                                           0x6c,0x61,
                                                           0x74,0x69,
                                                           0x6f,0x6e,
                                                           0x2e,0x00 };
        

        /// <summary>
        /// TFTP Error Message "Disk full or allocation exceeded" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error3 = new Byte[] { 0x00,0x05,
                                                           0x00,0x03,
                                                           0x44,0x69,
                                                           0x73,0x6b,
                                                           0x20,0x66,
                                                           0x75,0x6c,
                                                           0x6c,0x20,
                                                           0x6f,0x72,
                                                           0x20,0x61,
                                                           0x6c,0x6c,
                                                           0x6f,0x63,
                                                           0x61,0x74,
                                                           0x69,0x6f,
                                                           0x6e,0x20,
                                                           0x65,0x78,
                                                           0x63,0x65,
                                                           0x65,0x64,
                                                           0x65,0x64,
                                                           0x2e,0x00 };
        
        /// <summary>
        /// TFTP Error Message "Illegal TFTP operation" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error4 = new Byte[] { 0x00,0x05,
                                                           0x00,0x04,
                                                           0x49,0x6c,
                                                           0x6c,0x65,
                                                           0x67,0x61,
                                                           0x6c,0x20,
                                                           0x54,0x46,
                                                           0x54,0x50,
                                                           0x20,0x6f,
                                                           0x70,0x65,
                                                           0x72,0x61,
                                                           0x74,0x69,
                                                           0x6f,0x6e,
                                                           0x2e,0x00 };
        
        /// <summary>
        /// TFTP Error Message "Unknown Transfer ID" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error5 = new Byte[] { 0x00,0x05,
                                                           0x00,0x05,
                                                           0x55,0x6e,
                                                           0x6b,0x6e,
                                                           0x6f,0x77,
                                                           0x6e,0x20,
                                                           0x74,0x72,
                                                           0x61,0x6e,
                                                           0x73,0x66,
                                                           0x65,0x72,
                                                           0x20,0x49,
                                                           0x44,0x2e,
                                                           0x00 };
        
        /// <summary>
        /// TFTP Error Message "File Already Exists" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error6 = new Byte[] { 0x00,0x05,
                                                           0x00,0x06,
                                                           0x46,0x69,
                                                           0x6c,0x65,
                                                           0x20,0x61,
                                                           0x6c,0x72,
                                                           0x65,0x61,
                                                           0x64,0x79,
                                                           0x20,0x65,
                                                           0x78,0x69,
                                                           0x73,0x74,
                                                           0x73,0x2e,
                                                           0x00 };
        
        /// <summary>
        /// TFTP Error Message "No such user" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error7 = new Byte[] { 0x00,0x05,
                                                           0x00,0x07,
                                                           0x4e,0x6f,
                                                           0x20,0x73,
                                                           0x75,0x63,
                                                           0x68,0x20,
                                                           0x75,0x73,
                                                           0x65,0x72,
                                                           0x2e,0x00 };
        
        /// <summary>
        /// TFTP Error Message "Transfer terminated due to option negiatiation" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] Error8 = new Byte[] { 0x00,0x05,
                                                           0x00,0x08,
                                                           0x54,0x72,
                                                           0x61,0x6e,
                                                           0x73,0x66,
                                                           0x65,0x72,
                                                           0x20,0x74,
                                                           0x65,0x72,
                                                           0x6d,0x69,
                                                           0x6e,0x61,
                                                           0x74,0x65,
                                                           0x64,0x20,
                                                           0x64,0x75,
                                                           0x65,0x20,
                                                           0x74,0x6f,
                                                           0x20,0x6f,
                                                           0x70,0x74,
                                                           0x69,0x6f,
                                                           0x6e,0x20,
                                                           0x6e,0x65,
                                                           0x74,0x69,
                                                           0x61,0x74,
                                                           0x69,0x6f,
                                                           0x6e,0x2e,
                                                           0x00 };
        
        /// <summary>
        /// TFTP Error Message "An unknown error occurred" binary buffer - just 
        /// call s.Send to send a TFTP message to the RemoteEndPoint
        /// </summary>
        public readonly Byte[] ErrorUnknown = new byte[] { 0x00,0x05,0x00,0x00,
			0x41,0x6e,0x20,0x75,0x6e,0x6b,0x6e,0x6b,
			0x6e,0x6f,0x77,0x6e,0x20,0x65,0x72,0x72,
			0x6f,0x72,0x20,0x6f,0x63,0x63,0x75,0x72,
			0x72,0x65,0x64,0x2e,0x00 };
        #endregion


	}//end class TFTPServerProcess
}//end namespace TFTPUtil
