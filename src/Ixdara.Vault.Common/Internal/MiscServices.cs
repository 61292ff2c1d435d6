/*
 * Turns console output of log events on or off for the library by attaching one shared appender to
 * both the Default and POD log streams, and keeps the current choice in a flag that only this
 * class can set.
 */
using System;
using GardaZo.POD.Logging;
using Ixdara.Vault.Common;

namespace Ixdara.Vault.Common.Internal
{
	/// <summary>
	/// Static services that can be used throughout the library.
	/// </summary>
	public class MiscServices
	{
		public static void EnableConsoleLogging(bool enabled)
		{
			ConsoleLoggingEnabled = enabled;
			if (enabled)
			{
				// The same appender instance goes to both streams, so an event from either stream
				// prints as one console line.
				LogStream.Default.RegisterAppender(consoleAppender_);
				LogStream.POD.RegisterAppender(consoleAppender_);
			}
			else
			{
				LogStream.Default.DeregisterAppender(consoleAppender_);
				LogStream.POD.DeregisterAppender(consoleAppender_);
			}
		}

		/// <summary>
		/// Writes each event to the console, one line each.
		/// </summary>
		private class ConsoleAppender : AppenderBase
		{
			private IEventFormatter formatter_ = new FastFormatter();

			protected override void OnAppend(LogEvent theEvent)
			{
				Console.WriteLine(formatter_.Format(theEvent));
			}
		}

		/// <summary>
		/// A single static instance, so disabling deregisters exactly the object that enabling
		/// registered.
		/// </summary>
		private static ConsoleAppender consoleAppender_ = new ConsoleAppender();

		private static bool consoleLoggingEnabled_ = false;
		public static bool ConsoleLoggingEnabled
		{
			get { return consoleLoggingEnabled_; }
			private set { consoleLoggingEnabled_ = value; }
		}

        static MiscServices()
		{
			MiscServices.ConsoleLoggingEnabled = false;
		}
	}
}
