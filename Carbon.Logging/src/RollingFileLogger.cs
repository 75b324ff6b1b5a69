/*
 * Appends timestamped lines to a file named from the current UTC time, rolling to a new file each
 * year, month, day or hour. The period picks a date pattern once in the constructor; each write
 * formats the time with it to choose the file, then appends under a lock.
 */
using System;
using System.IO;

namespace Carbon.Logging
{
    public sealed class RollingFileLogger : ILogger
    {
        private readonly DirectoryInfo baseDirectory;
        private readonly string datePattern;
        private readonly object _lock = new object();

        public RollingFileLogger(DirectoryInfo baseDirectory, string period)
        {
            this.baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
            
            try
            {
                if (!baseDirectory.Exists)
                    baseDirectory.Create();
            }
            catch{ }
            
            this.datePattern = GetDatePattern(period);
        }

        public void Info(string message) => Log(message);

        public void Error(string message) => Log("[Error] " + message);

        public void Error(Exception ex) => Log("[Error] " + ex.GetType().Name + " : " + ex.Message);

        private void Log(string message)
        {
            var date = DateTime.UtcNow;
            
            // For P1H the pattern is yyyy-MM-dd HH, so two messages an hour apart get different
            // names and land in separate .txt files.
            var filename = Path.Combine(baseDirectory.FullName, date.ToString(datePattern) + ".txt");

            lock (_lock)
            {
                File.AppendAllLines(filename, new string[]
                {
                    $"{date:yyyy/MM/dd @ HH:mm:ss} : {message}"
                });
            }
        }

        private static string GetDatePattern(string period)
        {
            switch (period)
            {
                case "P1Y": return "yyyy";
                case "P1M": return "yyyy-MM";
                case "P1D": return "yyyy-MM-dd";
                case "P1H": return "yyyy-MM-dd HH";
                // Only these four ISO 8601 durations are accepted; anything else, including null,
                // makes the constructor throw.
                default: throw new Exception("Unsupported date pattern: " + period);
            }
        }
    }
}
