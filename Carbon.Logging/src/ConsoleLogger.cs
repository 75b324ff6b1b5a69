/*
 * Writes log messages to standard output, catching and discarding any console failure so logging
 * never throws. Both Error overloads print in red with an [Error] prefix and then restore the
 * default colours; Info prints the text unchanged.
 */
using System;

namespace Carbon.Logging
{
    public sealed class ConsoleLogger : ILogger
    {
        public void Error(string message)
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Out.WriteLine("[Error] " + message);
                Console.ResetColor();
            }
            catch { }
        }

        public void Error(Exception ex)
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Out.WriteLine($"[Error] {ex.GetType().Name}: {ex.Message}");
                Console.ResetColor();
            }
            catch { }
        }

        public void Info(string message)
        {
            try
            {
                Console.Out.WriteLine(message);
            }
            catch { }
        }
    }
}
