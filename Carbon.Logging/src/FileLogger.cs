/*
 * Appends timestamped UTC lines to a single file, creating its directory and the empty file up
 * front. Error calls go through Info with an "Error - " prefix, so every line shares one format
 * and one lock, and write failures are swallowed.
 */
using System;
using System.IO;

namespace Carbon.Logging
{
    public sealed class FileLogger : ILogger
    {
        private readonly FileInfo file;
        private readonly object _lock = new object();

        public FileLogger(FileInfo file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));

            if (!file.Directory.Exists)
                file.Directory.Create();

            // Dispose closes the handle that Create opens, so later appends can open the file.
            if (!file.Exists) file.Create().Dispose();

            this.file = file;
        }
        public void Info(string message)
        {
            var date = DateTime.UtcNow;

            lock (_lock)
            {
                try
                {
                    File.AppendAllLines(file.FullName, new string[]
                    {
                        $"{date:yyyy/MM/dd @ HH:mm:ss} : {message}"
                    });
                }
                catch { }
            }
        }

        public void Error(string message)  => Info("Error - " + message);

        public void Error(Exception ex) => Info($"Error - {ex.GetType().Name} : " + ex.Message);
    }
}
