// The instance console is a serial device that this machine lacks: standard output stands in for
// it here.
using System;
using System.Security;

namespace Amazon.EC2Services.Config.ConsoleLogger
{
    /// <summary>
    /// Writes lines to the instance console, which the instance's console output shows.
    /// </summary>
    public sealed class Ec2ConsoleLog
    {
        private static readonly Ec2ConsoleLog instance = new Ec2ConsoleLog();

        private Ec2ConsoleLog()
        {
        }

        /// <summary>
        /// The console writer that every caller shares.
        /// </summary>
        public static Ec2ConsoleLog Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Writes the message as one line to the console.
        /// </summary>
        /// <param name="message">Text of the line</param>
        /// <param name="escapeItself">Escape the message's XML markup characters first</param>
        public void WriteToConsole(string message, bool escapeItself = false)
        {
            Console.WriteLine(escapeItself ? SecurityElement.Escape(message) : message);
        }
    }
}
