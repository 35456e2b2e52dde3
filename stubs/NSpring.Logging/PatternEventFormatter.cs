// Stand-in for the NSpring logging library, which no package registry serves: only the members
// that TFTPUtil calls, each doing its real work.

using System;

namespace NSpring.Logging.EventFormatters
{
	/// <summary>
	///		Fills a pattern's {ts} (time stamp), {ln} (level name) and {msg} (message).
	///	</summary>
	public class PatternEventFormatter
	{
		private string pattern;

		public PatternEventFormatter(string pattern)
		{
			this.pattern = pattern;
		}

		public string Format(DateTime timestamp, Level level, string message)
		{
			return this.pattern.Replace("{ts}", timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")).Replace("{ln}", level.ToString()).Replace("{msg}", message);
		}
	}
}
