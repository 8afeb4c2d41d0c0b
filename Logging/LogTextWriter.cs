/*
 * Adapts the TextWriter API to the logger. Characters are gathered into a line, and each completed
 * line is written as one log entry at the fixed level and context. This lets code that writes to a
 * TextWriter send its output to the log.
 */
using System.IO;
using System.Text;

namespace lanberex.Logging
{
    /// <summary>
    /// A TextWriter whose lines go to the log at one level
    /// </summary>
    public class LogTextWriter : TextWriter
    {
        private Logger logger = new Logger();
        private string context;
        private Logger.LogLevel level;
        private StringBuilder line = new StringBuilder();

        public LogTextWriter(string context_, Logger.LogLevel level_)
        {
            context = context_;
            level = level_;
        }

        public override Encoding Encoding
        {
            get { return Encoding.Unicode; }
        }

        /// <summary>
        /// Every character passes through this method, because the base TextWriter routes string
        /// and array writes to Write(char). Example: "a\r\nb\n" yields two entries, "a" and "b",
        /// because '\r' is dropped and '\n' ends a line.
        /// </summary>
        public override void Write(char value)
        {
            if (value == '\n')
            {
                Flush();
            }
            else if (value != '\r')
            {
                line.Append(value);
            }
        }

        /// <summary>
        /// An empty buffer is skipped, so blank lines never produce log entries.
        /// </summary>
        public override void Flush()
        {
            if (line.Length > 0)
            {
                logger.Write(level, context, line.ToString());
                line.Clear();
            }
        }

        /// <summary>
        /// Flushes first so that a last line with no trailing newline still reaches the log.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Flush();
            base.Dispose(disposing);
        }
    }
}
