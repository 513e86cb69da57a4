/*
 * An exception type with the three usual constructors, each passing its message and inner
 * exception unchanged to the base Exception.
 */
using System;

namespace Ec2ConfigLibrary.Utils
{
    public class ConfigFileDirectoryException : Exception
    {
        public ConfigFileDirectoryException()
        {
        }

        public ConfigFileDirectoryException(string msg) : base(msg)
        {
        }

        public ConfigFileDirectoryException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
