using System;

namespace TFTPUtil
{
	/// <summary>Server event delegate</summary>
	public delegate void TFTPServerEventHandler(object o, TFTPServerEventArgs e);

	/// <summary>
	///		A message from the TFTP Server, passed to TFTPServerEvent subscribers.
	///	</summary>
	public class TFTPServerEventArgs : System.EventArgs
	{
		private string Text;

		/// <summary>Constructor for the TFTP Server event</summary>
		public TFTPServerEventArgs(string Text)
		{
			this.Text = Text;
		}

		/// <summary>Returns the message</summary>
		public string EventString
		{
			get
			{
				return this.Text;
			}
		}
	}
}
