/*
 * Exercises the logging library through a list-backed appender that records the level and message
 * of each event it receives, so tests can check level filtering, stopping and black-box replay.
 * The text file appender is checked for rollover by size and by day, and for deleting old files.
 * The day change is driven by shifting RealTimeClock.Delta. Dispose resets the delta to zero and
 * deletes the per-test temp folder, so a shifted clock does not carry into other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardaZo.POD;
using GardaZo.POD.Logging;
using Ixdara.Vault.Common.Internal;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// Stores each event as "Level Message" so a whole sequence can be compared with one
        /// Assert.Equal.
        /// </summary>
        private class ListAppender : AppenderBase
        {
            public readonly List<string> Messages = new List<string>();

            protected override void OnAppend(LogEvent theEvent)
            {
                Messages.Add(theEvent.Level + " " + theEvent.Message);
            }
        }

        private readonly string directory_ = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            RealTimeClock.Delta = TimeSpan.Zero;
            if (Directory.Exists(directory_))
            {
                Directory.Delete(directory_, true);
            }
        }

        [Fact]
        public void AppendersGetTheEventsAtOrAboveTheMinimumLevel()
        {
            LogStream stream = new LogStream("levels");
            ListAppender appender = new ListAppender();
            stream.RegisterAppender(appender);
            // With the minimum at Warning the debug call is dropped, and after Stop the appender
            // takes no more events, so the final error is absent.
            stream.MinimumLevel = LogLevel.Warning;
            Logger logger = new Logger("test", stream);

            // Arguments are formatted into the message: "warning {0}" with 2 becomes "warning 2".
            logger.LogDebug("debug {0}", 1);
            logger.LogWarning("warning {0}", 2);
            logger.LogError("error {0}", 3);
            appender.Stop();
            logger.LogError("after stop");

            Assert.Equal(new[] { "Warning warning 2", "Error error 3" }, appender.Messages);
        }

        [Fact]
        public void TheBlackBoxHandsItsLastEventsToTheAppenders()
        {
            LogStream stream = new LogStream("blackbox");
            // A capacity of 2 keeps only the last two of the three events logged before any
            // appender is registered.
            stream.BlackBoxCapacity = 2;
            Logger logger = new Logger("test", stream);
            logger.LogDebug("one");
            logger.LogDebug("two");
            logger.LogDebug("three {0}", 3);
            ListAppender appender = new ListAppender();
            stream.RegisterAppender(appender);

            // Activating twice still leaves exactly two entries, one for each kept event.
            stream.ActivateBlackBox();
            stream.ActivateBlackBox();

            Assert.Equal(new[] { "Debug two", "Debug three 3" }, appender.Messages);
        }

        [Fact]
        public void TextFilesRollOverBySizeAndDay()
        {
            TextFileAppender appender = new TextFileAppender(directory_, "pos");
            string today = RealTimeClock.Now.ToString("yyyyMMdd");
            LogEvent line = new LogEvent(LogLevel.Debug, DateTime.Now, "test", new string('x', 1000), null);

            // 1100 lines of 1000 characters come to 1,100,000 bytes, more than one MiB (0x00100000
            // = 1,048,576), so the -0 file is expected to reach that size and a -1 file to be
            // started.
            for (int i = 0; i < 1100; ++i)
            {
                appender.Append(line);
            }
            // Moving the clock one day ahead makes the next line open that day's -0 file, which
            // then holds only that line.
            RealTimeClock.Delta = TimeSpan.FromDays(1);
            appender.Append(line);
            appender.Stop();

            Assert.True(new FileInfo(Path.Combine(directory_, "pos-" + today + "-0.log.txt")).Length >= 0x00100000);
            Assert.True(File.Exists(Path.Combine(directory_, "pos-" + today + "-1.log.txt")));
            // RealTimeClock.Now includes the one-day delta here, so this names the next day's
            // file.
            Assert.Single(File.ReadAllLines(Path.Combine(directory_, "pos-" + RealTimeClock.Now.ToString("yyyyMMdd") + "-0.log.txt")));
        }

        [Fact]
        public void TextFilesOlderThanTheMaximumAgeAreDeleted()
        {
            Directory.CreateDirectory(directory_);
            string old = Path.Combine(directory_, "pos-20200101-0.log.txt");
            string recent = Path.Combine(directory_, "pos-20200102-0.log.txt");
            File.WriteAllText(old, "old");
            string otherLog = Path.Combine(directory_, "adapter-20200101-0.log.txt");
            File.WriteAllText(recent, "recent");
            File.WriteAllText(otherLog, "other");
            // Ages are set through write times: eight days is past the seven-day limit given
            // below, six days is within it.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
            File.SetLastWriteTimeUtc(otherLog, DateTime.UtcNow.AddDays(-8));
            File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-6));

            // By the first append and Stop, the old "pos" file is gone while the equally old file
            // with another prefix stays, so only this appender's prefix is cleaned.
            TextFileAppender appender = new TextFileAppender(directory_, "pos", TimeSpan.FromDays(7));
            appender.Append(new LogEvent(LogLevel.Error, DateTime.Now, "test", "now", null));
            appender.Stop();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(otherLog));
        }

        [Fact]
        public void ConsoleLoggingWritesLinesWhileItIsOn()
        {
            // Output is captured in a StringWriter and the real writer is restored in finally, so
            // a failing test does not leave the console redirected.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            ClassLogger logger = new ClassLogger();
            Console.SetOut(output);
            try
            {
                MiscServices.EnableConsoleLogging(true);
                logger.LogWarning("console {0}", "on");
                MiscServices.EnableConsoleLogging(false);
                logger.LogWarning("console {0}", "off");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The expected line shows the level, then the full name of this test class as the
            // source, then the message.
            Assert.Contains("Warning Ixdara.Vault.POSInterface.Tests.LoggingTests - console on", output.ToString());
            Assert.DoesNotContain("console off", output.ToString());
        }
    }
}
