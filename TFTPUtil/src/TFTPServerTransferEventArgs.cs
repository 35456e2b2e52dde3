using System;

namespace TFTPUtil
{
	/// <summary>Transfer event delegate</summary>
	public delegate void TFTPServerTransferEventHandler(object o, TFTPServerTransferEventArgs e);

	/// <summary>
	///		Summary description for TFTPServerTransferEventArgs.
	///	</summary>
	public class TFTPServerTransferEventArgs : System.EventArgs
	{
		/// <summary>
		/// The transfer process that was just created, handed to TFTPServerTransferEvent
		/// subscribers.
		/// </summary>
		private TFTPServerProcess Process;
		
		/// <summary>Constructor for the TFTP Server Transfer</summary>
		public TFTPServerTransferEventArgs(TFTPServerProcess Process)
		{
			this.Process = Process;
		}
		
		/// <summary>Returns the TFTPSever</summary>
		public TFTPServerProcess NewProcess
		{
			get
			{
				return this.Process;
			}
		}
	}
}
