using System;
using System.IO;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Tests
{
    /// <summary>
    /// A temporary install folder that ConfigConstants.InstallDirectory points at; deleted on
    /// Dispose.
    /// </summary>
    internal sealed class TempInstall : IDisposable
    {
        public TempInstall()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "ec2config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Root);
            ConfigConstants.InstallDirectory = this.Root;
        }

        public string Root { get; private set; }

        /// <summary>
        /// Writes a file under the folder, creating its folders, and returns its full path.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(this.Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Log()
        {
            return File.ReadAllText(ConfigConstants.LogFile);
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }
    }
}
