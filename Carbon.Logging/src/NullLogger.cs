/*
 * Discards every message, for callers that need an ILogger but want no output; the shared Instance
 * avoids making new ones.
 */
using System;

namespace Carbon.Logging
{
    public sealed class NullLogger : ILogger
    {
        public static readonly NullLogger Instance = new NullLogger();

        public void Error(string message)
        {
            
        }

        public void Error(Exception ex)
        {
            
        }

        public void Info(string message)
        {
            
        }
    }
}
