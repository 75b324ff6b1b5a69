/*
 * Fans each logging call out to a fixed set of loggers in array order, so one ILogger can write to
 * several targets at once.
 */
using System;

namespace Carbon.Logging
{
    public sealed class MultiLogger : ILogger
    {
        private readonly ILogger[] loggers;

        public MultiLogger(params ILogger[] loggers)
        {
            this.loggers = loggers;
        }

        public void Error(string message)
        {
            // An exception thrown by one logger stops the loop, so the loggers after it get
            // nothing. With no constructor arguments the array is empty and every call does
            // nothing.
            foreach (var logger in loggers)
            {
                logger.Error(message);
            }
        }

        public void Error(Exception ex)
        {
            foreach (var logger in loggers)
            {
                logger.Error(ex);
            }
        }

        public void Info(string message)
        {
            foreach (var logger in loggers)
            {
                logger.Info(message);
            }
        }
    }
}
