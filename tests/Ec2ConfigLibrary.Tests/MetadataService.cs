using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ec2ConfigLibrary.Model;
using Imds;

namespace Ec2ConfigLibrary.Tests
{
    /// <summary>
    /// The metadata stand-in serving a temporary folder on a free loopback port, with
    /// InstanceMetaDataHndlr pointed at it.
    /// </summary>
    internal sealed class MetadataService : IDisposable
    {
        private readonly TempInstall folder = new TempInstall();
        private readonly ImdsServer server;

        public MetadataService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string tree = Path.Combine(this.folder.Root, "latest");
            Directory.CreateDirectory(tree);
            this.server = new ImdsServer(tree, port);
            InstanceMetaDataHndlr.InstanceMetadataUrlPrefix = "http://127.0.0.1:" + port + "/latest/";
        }

        /// <summary>
        /// Writes a file of the /latest/ tree.
        /// </summary>
        public void Write(string path, string text)
        {
            this.folder.Write("latest/" + path, text);
        }

        public void Dispose()
        {
            this.server.Dispose();
            this.folder.Dispose();
        }
    }
}
