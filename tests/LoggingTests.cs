/*
 * Tests the Carbon.Logging loggers. ConsoleLoggerWritesInfoAndErrors checks console output by
 * swapping Console.Out. Other tests check that FileLogger creates its file when built and appends
 * timestamped lines, that RollingFileLogger writes to a file named for the current period and
 * refuses an unknown period, and that MultiLogger writes to each of its loggers while NullLogger
 * drops its lines. Each test gets its own temporary directory, which Dispose deletes.
 */
using System;
using System.IO;
using Carbon.Logging;
using Xunit;

namespace Transporter.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, and the console test replaces the
    /// process-wide Console.Out, which ProgramTests in the same collection also relies on.
    /// </summary>
    [Collection("Console")]
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into a fresh directory,
        /// and Dispose removes it with everything inside.
        /// </summary>
        private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory("logging");

        public void Dispose() => dir.Delete(true);

        [Fact]
        public void ConsoleLoggerWritesInfoAndErrors()
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // The finally restores the real console even if a logger call throws, so later tests
            // do not write into this StringWriter.
            try
            {
                var logger = new ConsoleLogger();
                logger.Info("hello");
                logger.Error("broken");
                logger.Error(new InvalidOperationException("bad state"));
            }
            finally
            {
                Console.SetOut(original);
            }

            // Info lines carry no prefix, errors get "[Error] ", and an exception prints as its
            // type name, a colon and its message; replacing "\r\n" makes the comparison hold on
            // Windows too.
            Assert.Equal(
                "hello\n[Error] broken\n[Error] InvalidOperationException: bad state\n",
                output.ToString().Replace("\r\n", "\n"));
        }

        [Fact]
        public void FileLoggerCreatesItsFileUpFrontAndAppendsTimestampedLines()
        {
            // The "sub" folder does not exist yet, so the file being there right after
            // construction shows that the constructor also creates missing folders.
            var file = new FileInfo(Path.Combine(dir.FullName, "sub", "log.txt"));
            var logger = new FileLogger(file);
            Assert.True(File.Exists(file.FullName));

            logger.Info("one");
            logger.Error("two");
            logger.Error(new ArgumentException("three"));

            var lines = File.ReadAllLines(file.FullName);
            Assert.Equal(3, lines.Length);
            // A line is the timestamp ("yyyy/MM/dd @ HH:mm:ss" in digits), then " : " and the
            // message; errors put "Error - " in front, and exceptions "Type : message".
            Assert.Matches(@"^\d{4}/\d{2}/\d{2} @ \d{2}:\d{2}:\d{2} : one$", lines[0]);
            Assert.EndsWith(" : Error - two", lines[1]);
            Assert.EndsWith(" : Error - ArgumentException : three", lines[2]);
        }

        [Fact]
        public void RollingFileLoggerWritesToTheFileNamedForThePeriod()
        {
            var logs = new DirectoryInfo(Path.Combine(dir.FullName, "logs"));
            // "P1M" gives one file per month named yyyy-MM.txt in UTC, as the path built below
            // expects, and the constructor creates the logs folder.
            var logger = new RollingFileLogger(logs, "P1M");
            Assert.True(logs.Exists);

            logger.Info("entry");
            logger.Error("failure");

            var file = Path.Combine(logs.FullName, DateTime.UtcNow.ToString("yyyy-MM") + ".txt");
            var lines = File.ReadAllLines(file);
            Assert.EndsWith(" : entry", lines[0]);
            // Unlike FileLogger's "Error - ", this logger marks errors with "[Error] ".
            Assert.EndsWith(" : [Error] failure", lines[1]);
        }

        [Fact]
        public void RollingFileLoggerRefusesAnUnknownPeriod()
        {
            // Assert.Throws matches the exact type, so the constructor must throw a plain
            // Exception and not a subclass.
            var ex = Assert.Throws<Exception>(() => new RollingFileLogger(dir, "p1d"));
            Assert.Equal("Unsupported date pattern: p1d", ex.Message);
        }

        [Fact]
        public void MultiLoggerReachesEveryLoggerAndNullLoggerDiscards()
        {
            var first = new FileInfo(Path.Combine(dir.FullName, "a.txt"));
            var second = new FileInfo(Path.Combine(dir.FullName, "b.txt"));
            // NullLogger sits between the two file loggers, so the second file receiving both
            // lines shows that a discarding logger does not stop the lines from reaching the
            // loggers after it.
            var logger = new MultiLogger(new FileLogger(first), NullLogger.Instance, new FileLogger(second));

            logger.Info("shared");
            logger.Error(new Exception("oops"));

            foreach (var file in new[] { first, second })
            {
                var lines = File.ReadAllLines(file.FullName);
                Assert.EndsWith(" : shared", lines[0]);
                Assert.EndsWith(" : Error - Exception : oops", lines[1]);
            }
        }
    }
}
