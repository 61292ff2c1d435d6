using System;

namespace GardaZo.POD.Logging
{
	/// <summary>
	/// The importance of a logged event, lowest first.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Levels are compared by order, and Logger logs those at or above MinimumLevel, so new
		/// levels must be inserted in rank order.
		/// </summary>
		Debug,
		Warning,
		Error,
	}

	/// <summary>
	/// One logged event: its level, time, source and message.
	/// </summary>
	public class LogEvent
	{
		private string format_;
		private object[] args_;
		private string message_ = null;

		public LogEvent(LogLevel level, DateTime time, string source, string format, object[] args)
		{
			Level = level;
			Time = time;
			Source = source;
			format_ = format;
			args_ = args;
		}

		public LogLevel Level { get; private set; }

		public DateTime Time { get; private set; }

		public string Source { get; private set; }

		/// <summary>
		/// Gets the message, formatted on first use.
		/// </summary>
		public string Message
		{
			get
			{
				ForceFormatting();
				return message_;
			}
		}

		/// <summary>
		/// Formats the message now, so that the event no longer depends on its arguments.
		/// </summary>
		public void ForceFormatting()
		{
			if (message_ == null)
			{
				// With no arguments, the format string is used literally, so braces in it need no
				// escaping. With arguments, a bad format throws FormatException from Message.
				message_ = (args_ == null || args_.Length == 0) ? format_ : string.Format(format_, args_);
				// Dropping the arguments means events kept in the black box no longer hold the
				// caller's objects.
				args_ = null;
			}
		}
	}
}
