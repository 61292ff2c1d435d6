using System;
using System.Collections;

namespace GardaZo.POD.Logging
{
	/// <summary>
	/// Receives the events of a LogStream.
	/// </summary>
	public interface IEventAppender
	{
		void Append(LogEvent theEvent);

		/// <summary>
		/// Appends the events that the stream's black box kept.
		/// </summary>
		void BlackBoxAppend(Queue events);
	}

	/// <summary>
	/// Formats an event as text.
	/// </summary>
	public interface IEventFormatter
	{
		string Format(LogEvent theEvent);
	}

	/// <summary>
	/// Formats an event as one line: time, level, source, message.
	/// </summary>
	public class FastFormatter : IEventFormatter
	{
		public string Format(LogEvent theEvent)
		{
			return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2} - {3}",
				theEvent.Time, theEvent.Level, theEvent.Source, theEvent.Message);
		}
	}

	/// <summary>
	/// Base of appenders: appends events until it is stopped.
	/// </summary>
	public abstract class AppenderBase : IEventAppender
	{
		private bool stopped_ = false;
		private object lockObject_ = new object();

		public void Append(LogEvent theEvent)
		{
			// The lock serialises OnAppend calls. Together with Stop, it ensures no OnAppend
			// starts after Stop has set the flag.
			lock (lockObject_)
			{
				if (!stopped_)
				{
					OnAppend(theEvent);
				}
			}
		}

		public void BlackBoxAppend(Queue events)
		{
			// Each event goes through Append, so a stopped appender also drops black-box events.
			// The queue must not change while it is enumerated, or Queue's enumerator throws
			// InvalidOperationException.
			foreach (LogEvent theEvent in events)
			{
				Append(theEvent);
			}
		}

		/// <summary>
		/// Stops the appender: it appends nothing more.
		/// </summary>
		public void Stop()
		{
			lock (lockObject_)
			{
				stopped_ = true;
				// OnStop runs under the same lock, so it cannot overlap an OnAppend that is in
				// progress.
				OnStop();
			}
		}

		protected virtual void OnStop()
		{
		}

		protected abstract void OnAppend(LogEvent theEvent);
	}
}
