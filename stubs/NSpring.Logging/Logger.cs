// Stand-in for the NSpring logging library, which no package registry serves: only the members
// that TFTPUtil calls, each doing its real work.

using System;
using NSpring.Logging.EventFormatters;

namespace NSpring.Logging
{
	/// <summary>Importance of an event, from least to most important</summary>
	public enum Level
	{
		Debug,
		Verbose,
		Config,
		Info,
		Warning,
		Exception
	}

	/// <summary>
	///		Writes events at or above its Level while it is open.
	///	</summary>
	public abstract class Logger
	{
		private bool open;

		/// <summary>The lowest level written</summary>
		public Level Level { get; set; } = Level.Info;

		/// <summary>Turns an event into the line written by text based loggers</summary>
		public PatternEventFormatter EventFormatter { get; set; } = new PatternEventFormatter("{ts} {ln} {msg}");

		public bool IsOpen
		{
			get
			{
				return this.open;
			}
		}

		public void Open()
		{
			lock (this)
			{
				if (!this.open)
				{
					this.Acquire();
					this.open = true;
				}
			}
		}

		public void Close()
		{
			lock (this)
			{
				if (this.open)
				{
					this.open = false;
					this.Release();
				}
			}
		}

		public void Log(Level level, string message)
		{
			lock (this)
			{
				if (this.open && level >= this.Level)
				{
					this.Write(DateTime.Now, level, message);
				}
			}
		}

		/// <summary>Takes what the logger writes to; called by Open</summary>
		protected virtual void Acquire()
		{
		}

		/// <summary>Gives back what Acquire took; called by Close</summary>
		protected virtual void Release()
		{
		}

		protected abstract void Write(DateTime timestamp, Level level, string message);
	}
}
