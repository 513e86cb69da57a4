/*
 * Exception type with the usual three constructors: no arguments, a message, or a message plus an
 * inner exception.
 */
using System;
namespace Ec2ConfigLibrary.Utils
{
    public class TempFileException : Exception
    {
        public TempFileException() : base() { }
        public TempFileException(string msg) : base(msg) { }
        public TempFileException(string msg, Exception inner) : base(msg, inner) { }
    }
}
