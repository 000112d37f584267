/*
 * Appends timestamped, level-tagged lines to a UTF-8 log file, creating its directory on demand.
 * After each write it raises LineWritten with the formatted line. The file work is serialized by a
 * lock, but the event is raised outside it, so handlers can run concurrently and a slow handler
 * does not hold up other writers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OpenAutoPatchCompat.Core
{
    public sealed class FileLogger
    {
        private readonly object _lock = new object();

        public FileLogger(string filePath)
        {
            FilePath = filePath;
        }

        public event Action<string> LineWritten;

        public string FilePath { get; private set; }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(Exception exception, string context)
        {
            // The exception's ToString text follows the context on a new line, so the stack trace
            // becomes part of one logged entry.
            Write("ERROR", context + Environment.NewLine + exception);
        }

        private void Write(string level, string message)
        {
            string line;
            lock (_lock)
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                line = string.Format(
                    CultureInfo.InvariantCulture,
                    "[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}",
                    DateTime.Now,
                    level,
                    message);

                // UTF8Encoding(false) writes no byte-order mark. If the append throws, the event
                // is not raised.
                File.AppendAllText(FilePath, line + Environment.NewLine, new UTF8Encoding(false));
            }

            // Copying the delegate first stops a concurrent unsubscribe from leaving null between
            // the check and the call.
            var handlers = LineWritten;
            if (handlers != null)
            {
                handlers(line);
            }
        }
    }
}
