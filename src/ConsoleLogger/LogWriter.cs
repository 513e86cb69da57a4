using System;
using System.IO;
using Ec2ConfigLibrary.Model;

namespace Amazon.EC2Services.Config.ConsoleLogger
{
    /// <summary>
    /// The service log: one shared writer that appends time-stamped lines to ConfigConstants.LogFile.
    /// </summary>
    public sealed class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private readonly object writeSync = new object();

        private LogWriter()
        {
        }

        /// <summary>
        /// Returns the writer that every caller shares.
        /// </summary>
        public static LogWriter Instance()
        {
            return instance;
        }

        /// <summary>
        /// Appends one time-stamped line to the log file, creating the log folder when it is
        /// missing. Writes from several threads are serialised.
        /// </summary>
        /// <param name="message">Text of the log line</param>
        public void WriteToLog(string message)
        {
            lock (this.writeSync)
            {
                Directory.CreateDirectory(ConfigConstants.LogFileDirectory);
                File.AppendAllText(ConfigConstants.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + message + Environment.NewLine);
            }
        }
    }
}
