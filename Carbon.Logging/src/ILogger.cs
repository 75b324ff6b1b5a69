/*
 * Defines the three-method logging contract each logger here implements, plus a LogLevel scale
 * from Debug to None.
 */
using System;

namespace Carbon.Logging
{
    public enum LogLevel
    {
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
        None = 6,
    }

    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
        void Error(Exception ex);
    }
}
