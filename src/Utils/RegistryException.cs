/*
 * Exception type that holds a message and optionally an inner exception; each constructor only
 * passes its arguments to the base Exception.
 */
using System;


namespace Ec2ConfigLibrary.Utils
{
    public class RegistryException : Exception
    {
        public RegistryException()
        {
        }

        public RegistryException(string msg)
            : base(msg)
        {
        }

        public RegistryException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
