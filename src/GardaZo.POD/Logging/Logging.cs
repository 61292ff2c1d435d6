/*
 * LogStream keeps one shared instance per name, created on first request. Each stream passes
 * events to its registered appenders and drops any appender that throws. When its capacity is
 * above zero, it also keeps a bounded queue of recent events that ActivateBlackBox hands to every
 * appender and then empties. TextFileAppender writes each formatted event as a flushed line in a
 * file named by log name, date and sequence number. Before each write it closes the file on a date
 * change or once the size limit is reached, deletes old files and opens the next usable file.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;


namespace GardaZo.POD.Logging
{
	public class LogStream
	{
		private LogLevel minLevel_ = LogLevel.Debug;
		private string name_;
		/// <summary>
		/// Each stream allocates its own thread data slot, so Context holds a separate value per
		/// thread and per stream.
		/// </summary>
		private LocalDataStoreSlot slot_;
		private ArrayList appenders_= new ArrayList();
		private Queue blackbox_ = new Queue();
		private int blackBoxCapacity_ = 0;
		private object lockObject_ = new object();
		private static object classLockObject_ = new object();
		private static Hashtable streams_ = new Hashtable();
		/// <summary>
		/// This works only because classLockObject_ and streams_ are declared above it: static
		/// fields initialize in textual order, so GetStream finds them already created.
		/// </summary>
		private static LogStream defaultStream_ = LogStream.GetStream("DEFAULT");
		
		public LogStream(string streamName)
		{
			name_ = streamName;
			slot_ = Thread.AllocateDataSlot();
		}
		
		public void Append(LogEvent theEvent)
		{
			lock(lockObject_)
			{
				// The loop runs over a copy because a failing appender is removed from appenders_
				// inside it, and changing the live list during enumeration would throw.
				foreach(IEventAppender app in appenders_.ToArray())
				{
					try
					{
						app.Append(theEvent);
					}
					catch(System.Exception e)
					{
						appenders_.Remove(app);
						Console.WriteLine("!!! Appender failure !!! - {0}", e);
					}
				}
				
				if (blackBoxCapacity_ > 0)
				{
					// Trimming to capacity-1 leaves room for the new event; with capacity 3 and 3
					// queued, one is dequeued and the enqueue brings the count back to 3.
					while(blackbox_.Count > blackBoxCapacity_-1)
					{
						blackbox_.Dequeue();
					}
					theEvent.ForceFormatting();
					blackbox_.Enqueue(theEvent);
				}
			}
		}
		
		public void RegisterAppender(IEventAppender appender)
		{
			lock(lockObject_)
			{
				if (!appenders_.Contains(appender))
				{
					appenders_.Add(appender);
				}
			}
		}
		
		public void DeregisterAppender(IEventAppender appender)
		{
			lock(lockObject_)
			{
				if (appenders_.Contains(appender))
				{
					appenders_.Remove(appender);
				}
			}
		}
		
		public LogLevel MinimumLevel
		{
			get { return minLevel_; }
			set { minLevel_ = value; }
		}
		
		public void ActivateBlackBox()
		{
			lock(lockObject_)
			{
				while(blackbox_.Count > 0)
				{
					// Unlike Append, a failing appender here is only reported and stays
					// registered; each appender receives the whole queue.
					foreach(IEventAppender app in appenders_)
					{
						try
						{
							app.BlackBoxAppend(blackbox_);
						}
						catch(System.Exception e)
						{
							Console.WriteLine("!!! Black Box appender failure !!! - {0}", e);
						}
					}

					blackbox_.Clear();
				}
			}
		}
		
		public object Context
		{
			get { return Thread.GetData(slot_); }
			set { Thread.SetData(slot_, value); }
		}
		
		public int BlackBoxCapacity
		{
			get { return blackBoxCapacity_; }
			set
			{ 
				lock(lockObject_)
				{
					blackBoxCapacity_ = value;
					// Shrinking discards the oldest events first; setting 0 empties the queue and
					// stops recording in Append.
					while(blackbox_.Count > blackBoxCapacity_)
					{
						blackbox_.Dequeue();
					}
				}
			}
		}
		
		public static LogStream Default
		{
			get	{ return defaultStream_; }
		}
		
		
		public static LogStream POD
		{
			get { return GetStream("POD"); }
		}
		
		#region Static methods
		public static LogStream GetStream(string streamName)
		{
			lock(classLockObject_)
			{
				// Repeated requests for one name return the same instance.
				if (!streams_.Contains(streamName))
				{
					streams_.Add(streamName, new LogStream(streamName));
				}
			
				return (LogStream)streams_[streamName];
			}
		}
		#endregion
	}
	
	
	
	public class TextFileAppender : AppenderBase
	{
        private string logDirectory_;
        private string logName_;
        private string currentLogDate_ = "";
        private int maxLogFileSize_ = 0x00100000;		// 1 MB
        private int logSize_ = 0;
        private int sequenceNo_ = 0;
        private TimeSpan maxAge_ = TimeSpan.FromDays(7);
        private IEventFormatter formatter_ = new FastFormatter();
        private System.IO.StreamWriter fileStream_ = null;

		public TextFileAppender(string logDirectory, string logName) : this(logDirectory, logName, TimeSpan.FromDays(7))
		{
		}
	
		public TextFileAppender(string logDirectory, string logName, TimeSpan maxAge)
		{
			logDirectory_ = logDirectory;
			logName_ = logName;
			maxAge_ = maxAge;

			if (!Directory.Exists(logDirectory_))
			{
				Directory.CreateDirectory(logDirectory_);
			}
		}
		
		~TextFileAppender()
		{
			try
			{
				CloseCurrentFile();
			}
			catch (ObjectDisposedException)
			{
				// the file may be finalized first; it has been flushed line by line
			}
		}
		
		protected override void OnStop()
		{
			base.OnStop ();
			CloseCurrentFile();
		}
		
		protected override void OnAppend(LogEvent theEvent)
		{
			PrepareLog();
			if (null != fileStream_)
			{
				string line = formatter_.Format(theEvent);

				fileStream_.WriteLine(line);
				fileStream_.Flush();
				// Line.Length counts characters without the newline, so the size limit is
				// approximate in bytes.
				logSize_ += line.Length;
			}
		}
		
		private void PrepareLog()
		{
			string newLogDate = RealTimeClock.Now.ToString("yyyyMMdd");
			
			if (newLogDate != currentLogDate_ || logSize_ >= maxLogFileSize_)
			{
				CloseCurrentFile();
			}
			
			// fileStream_ is null on the first write and after any close, so cleanup and opening
			// happen only at those points.
			if (null == fileStream_)
			{
				DeleteOldFiles();
				OpenNewFile();
			}
		}
		
		private void CloseCurrentFile()
		{
			if (null != fileStream_)
			{
				fileStream_.Close();
				fileStream_ = null;
			}
			
			logSize_ = 0;
			// Resetting the sequence makes OpenNewFile probe again from 0, skipping full files; if
			// -0 and -1 are at the limit, it opens -2.
			sequenceNo_ = 0;
		}
		
		private void OpenNewFile()
		{
			string newLogDate = RealTimeClock.Now.ToString("yyyyMMdd");
			
			if (newLogDate != currentLogDate_)
			{
				sequenceNo_ = 0;
			}

			string filename = GetLogFileName(newLogDate, sequenceNo_++);
			 
			while (!CanUseFile(filename))
			{
				filename = GetLogFileName(newLogDate, sequenceNo_++);
			}
			
			// Reopening a partly filled file seeds logSize_ with its existing length so the limit
			// covers old content too.
			if (File.Exists(filename))
			{
				FileInfo info = new FileInfo(filename);
				logSize_ = (int)info.Length;
			}
			
			fileStream_ = File.AppendText(filename);
			currentLogDate_ = RealTimeClock.Now.ToString("yyyyMMdd");
		}
		
		private string GetLogFileName(string newLogDate, int sequence)
		{
			string filename = string.Format("{0}-{1}-{2}.log.txt", logName_, newLogDate, sequence);
			string pathname = Path.Combine(logDirectory_, filename);
			
			return pathname;
		}
		
		private bool CanUseFile(string filename)
		{
			// Return true is we don't have a file with this name yet.  If we do we must make sure it isn't too big.
			if (File.Exists(@filename))
			{
				FileInfo info = new FileInfo(filename);
				if (info.Length >= maxLogFileSize_)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			else
			{
				return true;
			}
		}
		
		private void DeleteOldFiles()
		{
			// Age is measured from each matching file's last write time in UTC, and only the top
			// directory is searched.
			string[] fileNames = Directory.GetFiles(logDirectory_, logName_ + "-*.log.txt", SearchOption.TopDirectoryOnly);
			
			foreach(string fileName in fileNames)
			{
				DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
				TimeSpan fileAge = RealTimeClock.UtcNow - lastWriteTimeUtc;
				
				if (fileAge > maxAge_)
				{
					File.Delete(fileName);
				}
			}
		}
	}
}
