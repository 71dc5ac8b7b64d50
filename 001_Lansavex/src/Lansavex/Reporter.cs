using System;
using System.IO;

namespace Lansavex
{
    /// <summary>
    /// Dummy reporter doing nothing with objects
    /// </summary>
    public class NulReporter : Reporter
    {
        /// <summary>
        /// Reports nothing
        /// </summary>
        /// <param name="message"></param>
        protected override void Report(string message)
        {
            // Do nothing
        }
    }

    /// <summary>
    /// Just redirects objects to the standard console output stream
    /// </summary>
    public class ConsoleReporter : Reporter
    {
        /// <summary>
        /// Prints message to the console
        /// </summary>
        protected override void Report(string message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Writes objects to a text file
    /// </summary>
    public class FileReporter : Reporter
    {
        /// <summary>
        /// Filepath that is being written to
        /// </summary>
        public string Filepath { get; private set; }

        readonly bool _overwrite;
        bool _wasOverwritten;

        /// <summary>
        /// Creates an instance of FileReporter. If 'overwrite' is true, the file is rewritten when FileReporter instance is created and objects in the file are written after this time
        /// </summary>
        /// <param name="filepath">Filepath</param>
        /// <param name="overwrite">Whether the file must be overwritten at creation time</param>
        public FileReporter(string filepath, bool overwrite = true)
        {
            this.Filepath = filepath;
            _overwrite = overwrite;            
        }

        protected override void Report(string message)
        {
            // Only the first message after construction truncates the file, and every later one
            // appends. With overwrite on, the file holds only this instance's output, but it is
            // not touched until the first message arrives.
            if (!_wasOverwritten && _overwrite)
            {
                // Each call opens and closes the file, so no handle is held between messages.
                File.WriteAllText(this.Filepath, message + Environment.NewLine);
                _wasOverwritten = true;
            }
            else
            {
                File.AppendAllText(this.Filepath, message + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// Adapter to the Reporter interface (defined in PLUSManaged project)
    /// </summary>
    public abstract class Reporter
    {
        /// <summary>
        /// New line timestamp format
        /// </summary>
        public string TimestampFormat { get; set; } = "HH:mm:ss.ff";

        /// <summary>
        /// Error report level
        /// </summary>
        public const int LEVEL_ERROR = 512;

        /// <summary>
        /// Normal informational message
        /// </summary>
        public const int LEVEL_INFO = 0;

        /// <summary>
        /// Whether to print timestamps with each log line
        /// </summary>
        public bool PrintTimestamp { get; set; }
        
        /// <summary>
        /// Implement this in a subclass - it will receive a message string
        /// </summary>
        /// <param name="message">Log message</param>
        protected abstract void Report(string message);

        /// <summary>
        /// Log object metadata
        /// </summary>
        protected internal virtual void Report(string source, int level, string msg)
        {
            // The timestamp is placed directly before the source with no separator, e.g.
            // "<12:03:04.56cam>: [ERROR] fail". Any level of 512 or more gets the error tag, and
            // lower or negative levels get none.
            Report("<" + (this.PrintTimestamp ? DateTime.Now.ToString(this.TimestampFormat) : "") + source + ">: " + (level >= LEVEL_ERROR ? "[ERROR] " : "") + msg);
        }
    }
}
