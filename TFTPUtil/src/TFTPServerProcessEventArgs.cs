using System;
using NSpring.Logging;

namespace TFTPUtil
{
	/// <summary>
	///		A message from a TFTP Server transfer with its level, passed on to the TFTP Server.
	///	</summary>
	public class TFTPServerProcessEventArgs : System.EventArgs
	{
		private string Text;
		private Level TextLevel;

		/// <summary>Constructor for the TFTP Server transfer event</summary>
		public TFTPServerProcessEventArgs(string Text, Level TextLevel)
		{
			this.Text = Text;
			this.TextLevel = TextLevel;
		}

		/// <summary>Returns the message</summary>
		public string EventString
		{
			get
			{
				return this.Text;
			}
		}

		/// <summary>Returns the level of the message</summary>
		public Level EventLevel
		{
			get
			{
				return this.TextLevel;
			}
		}
	}
}
