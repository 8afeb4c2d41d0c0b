/*
 * Formats log lines with a local timestamp, level name and context, and writes each one under a
 * shared lock to standard error. Lines more verbose than the process-wide Level are dropped. Level
 * is read once from LANBEREX_LOG_LEVEL when the class initialises, and it is a public static field
 * that every instance shares.
 */
using System;

namespace lanberex.Logging
{
    /// <summary>
    /// Writes log lines to standard error; standard output stays free for the programs' own output.
    /// The level comes from the environment variable LANBEREX_LOG_LEVEL (default WARNING).
    /// </summary>
    public class Logger : IDisposable
    {
        /// <summary>
        /// Lower values are more severe. A message is written when its level is at or below the
        /// configured Level.
        /// </summary>
        public enum LogLevel
        {
            CRITICAL = 0,
            FATAL,
            ERROR,
            WARNING,
            INFO,
            VERBOSE,
            TRACE
        }

        private static readonly object writeLock = new object();

        public static LogLevel Level = ReadLevel();

        internal static LogLevel ReadLevel()
        {
            LogLevel level;
            string value = Environment.GetEnvironmentVariable("LANBEREX_LOG_LEVEL");
            // Enum.TryParse ignores case and also accepts numbers, so "info" and "4" both give
            // INFO. A missing or unparsable value falls back to WARNING.
            if (value != null && Enum.TryParse(value, true, out level))
            {
                return level;
            }
            return LogLevel.WARNING;
        }

        public void Trace(string context, string format, params object[] args)
        {
            Write(LogLevel.TRACE, context, format, args);
        }

        public void Info(string context, string format, params object[] args)
        {
            Write(LogLevel.INFO, context, format, args);
        }

        public void Warning(string context, string format, params object[] args)
        {
            Write(LogLevel.WARNING, context, format, args);
        }

        public void Error(string context, string format, params object[] args)
        {
            Write(LogLevel.ERROR, context, format, args);
        }

        public void Fatal(string context, string format, params object[] args)
        {
            Write(LogLevel.FATAL, context, format, args);
        }

        public void Critical(string context, string format, params object[] args)
        {
            Write(LogLevel.CRITICAL, context, format, args);
        }

        public void Write(LogLevel level, string context, string format, params object[] args)
        {
            // Example: with Level WARNING (3), an INFO (4) message returns here, while ERROR (2)
            // and WARNING (3) are written.
            if (level > Level)
            {
                return;
            }

            // With no arguments the format string is used verbatim, so braces in a plain message
            // are not read as placeholders.
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            // The static lock keeps lines written by concurrent threads, through any Logger
            // instance, from interleaving.
            lock (writeLock)
            {
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, level, context, message);
            }
        }

        /// <summary>
        /// Only flushes standard error. Nothing is released, so the logger stays usable.
        /// </summary>
        public void Dispose()
        {
            Console.Error.Flush();
        }
    }
}
