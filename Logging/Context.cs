/*
 * Binds one context string to a Logger so that each call logs at its level under that context
 * without passing it again. Level filtering, formatting and output all happen in Logger.Write.
 */
using System;

namespace lanberex.Logging
{
    /// <summary>
    /// A logger with a fixed context
    /// </summary>
    public class Context : IDisposable
    {
        private Logger logger;
        private string context;

        /// <summary>
        /// Logger has no instance fields, so a fresh Logger behaves the same as any other. All of
        /// them share the static Level and the standard error stream.
        /// </summary>
        public Context(string context_) : this(new Logger(), context_)
        {
        }

        public Context(Logger logger_, string context_)
        {
            logger = logger_;
            context = context_;
        }

        public void Trace(string format, params object[] args)
        {
            logger.Trace(context, format, args);
        }

        public void Info(string format, params object[] args)
        {
            logger.Info(context, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            logger.Warning(context, format, args);
        }

        public void Error(string format, params object[] args)
        {
            logger.Error(context, format, args);
        }

        public void Fatal(string format, params object[] args)
        {
            logger.Fatal(context, format, args);
        }

        public void Critical(string format, params object[] args)
        {
            logger.Critical(context, format, args);
        }

        /// <summary>
        /// Logger.Dispose only flushes standard error, so the Context and its logger can still log
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            logger.Dispose();
        }
    }
}
