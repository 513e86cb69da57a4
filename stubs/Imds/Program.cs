// Stand-in for the instance metadata service: serves a folder as its /latest/ tree on 127.0.0.1.
using System;
using System.Threading;

namespace Imds
{
    /// <summary>
    /// Start: Imds.exe &lt;folder&gt; &lt;port&gt;; serves until it is stopped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Imds.exe <folder> <port>");
                return 2;
            }

            new ImdsServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/latest/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
