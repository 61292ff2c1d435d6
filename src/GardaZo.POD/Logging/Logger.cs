using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GardaZo.POD.Logging
{
	/// <summary>
	/// Logs events from one source to a LogStream.
	/// </summary>
	public class Logger
	{
		private string source_;
		private LogStream stream_;

		public Logger(string source, LogStream stream)
		{
			source_ = source;
			stream_ = stream;
		}

		public void LogDebug(string format, params object[] args)
		{
			Log(LogLevel.Debug, format, args);
		}

		public void LogWarning(string format, params object[] args)
		{
			Log(LogLevel.Warning, format, args);
		}

		public void LogError(string format, params object[] args)
		{
			Log(LogLevel.Error, format, args);
		}

		/// <summary>
		/// Appends the event to the stream when its level is at least the stream's minimum level.
		/// </summary>
		private void Log(LogLevel level, string format, object[] args)
		{
			// Events below the minimum level are never built, so their arguments are never
			// formatted.
			if (level >= stream_.MinimumLevel)
			{
				stream_.Append(new LogEvent(level, RealTimeClock.Now, source_, format, args));
			}
		}
	}

	/// <summary>
	/// A logger whose source is the class that created it.
	/// </summary>
	public class ClassLogger : Logger
	{
		/// <summary>
		/// Creates a logger for the calling class.
		/// </summary>
		/// <param name="fullName">True to name the source by the class's full name, false by its name alone.</param>
		/// <param name="stream">The stream to log to; LogStream.Default when null.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ClassLogger(bool fullName = true, LogStream stream = null)
			: base(GetCallerName(fullName), stream ?? LogStream.Default)
		{
		}

		/// <summary>
		/// NoInlining on this method and on the constructor keeps the frame count fixed. If either
		/// were inlined, frame 2 would name the wrong class.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetCallerName(bool fullName)
		{
			// frame 0 is this method, frame 1 the constructor, frame 2 its caller
			Type type = new StackFrame(2, false).GetMethod().DeclaringType;
			// FullName can be null for some types, so Name is used in that case even when fullName
			// is true.
			return fullName && type.FullName != null ? type.FullName : type.Name;
		}
	}
}
