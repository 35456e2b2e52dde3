// Stand-in for the NSpring logging library, which no package registry serves: only the members
// that TFTPUtil calls, each doing its real work.

using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Security;
using System.Text;

namespace NSpring.Logging.Loggers
{
	/// <summary>
	///		Writes each event to the system event log under its source.
	///	</summary>
	public class WindowsEventLogger : Logger
	{
		private string source;

		public WindowsEventLogger(string source)
		{
			this.source = source;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			EventLogEntryType type = EventLogEntryType.Information;
			if (level == Level.Exception)
				type = EventLogEntryType.Error;
			else if (level == Level.Warning)
				type = EventLogEntryType.Warning;
			EventLog.WriteEntry(this.source, message, type);
		}
	}

	/// <summary>
	///		Appends one line per event to a text file.
	///	</summary>
	public class FileLogger : Logger
	{
		private string path;
		private StreamWriter writer;

		public FileLogger(string path)
		{
			this.path = path;
		}

		protected override void Acquire()
		{
			this.writer = new StreamWriter(this.path, true);
			this.writer.AutoFlush = true;
		}

		protected override void Release()
		{
			this.writer.Close();
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			this.writer.WriteLine(this.EventFormatter.Format(timestamp, level, message));
		}
	}

	/// <summary>
	///		Writes one XML element per event to a stream, which it closes when it is closed.
	///	</summary>
	public class StreamLogger : Logger
	{
		private Stream stream;

		public StreamLogger(Stream stream)
		{
			this.stream = stream;
		}

		protected override void Release()
		{
			this.stream.Close();
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			byte[] element = Encoding.UTF8.GetBytes("<event time=\"" + timestamp.ToString("o") + "\" level=\"" + level.ToString() + "\">" + SecurityElement.Escape(message) + "</event>" + Environment.NewLine);
			this.stream.Write(element, 0, element.Length);
			this.stream.Flush();
		}
	}

	/// <summary>
	///		Runs an INSERT statement for each event, with the values of {ts}, {ln} and {msg}
	///		bound as parameters.
	///	</summary>
	public class DatabaseLogger : Logger
	{
		private SqlConnection connection;
		private string statement;

		public DatabaseLogger(SqlConnection connection, string statement)
		{
			this.connection = connection;
			foreach (string name in new string[] {"ts", "ln", "msg"})
			{
				statement = statement.Replace("'{" + name + "}'", "@" + name).Replace("{" + name + "}", "@" + name);
			}
			this.statement = statement;
		}

		protected override void Acquire()
		{
			this.connection.Open();
		}

		protected override void Release()
		{
			this.connection.Close();
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			using (SqlCommand command = new SqlCommand(this.statement, this.connection))
			{
				command.Parameters.AddWithValue("@ts", timestamp);
				command.Parameters.AddWithValue("@ln", level.ToString());
				command.Parameters.AddWithValue("@msg", message);
				command.ExecuteNonQuery();
			}
		}
	}

	/// <summary>
	///		Mails each event through an SMTP host.
	///	</summary>
	public class EmailLogger : Logger
	{
		private string host;
		private string sender;
		private string recipient;

		public EmailLogger(string host, string sender, string recipient)
		{
			this.host = host;
			this.sender = sender;
			this.recipient = recipient;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			using (SmtpClient client = new SmtpClient(this.host))
			{
				client.Send(this.sender, this.recipient, level.ToString() + " event", this.EventFormatter.Format(timestamp, level, message));
			}
		}
	}
}
