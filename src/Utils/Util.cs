using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Shared helpers of the library, and the system details cached from instance metadata.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Who provides the instance's Windows licence.
        /// </summary>
        public enum LicenseType
        {
            Unknown,
            BringYourOwnLicense,
            ProvidedByAmazon
        }

        /// <summary>
        /// Instance details cached by InstanceMetaDataHndlr.CacheMetadata.
        /// </summary>
        public static class SystemDetails
        {
            public static string InstanceRegion { get; set; }
            public static string InstanceId { get; set; }
            public static string AmiId { get; set; }
            public static string InstanceType { get; set; }
            public static string UserData { get; set; }
            public static bool IsInVpc { get; set; }
            public static LicenseType WindowsLicenseType { get; set; }

            /// <summary>
            /// The instance's disks from the block device mapping, in the order they were added.
            /// </summary>
            public static class DriveMappings
            {
                private static readonly List<Disk> disks = new List<Disk>();

                /// <summary>
                /// The disks added so far.
                /// </summary>
                public static Disk[] Disks
                {
                    get
                    {
                        lock (disks)
                        {
                            return disks.ToArray();
                        }
                    }
                }

                /// <summary>
                /// Keeps one disk of the mapping.
                /// </summary>
                public static void AddDisk(int diskNumber, bool ephemeral, string deviceName, string mappingName)
                {
                    lock (disks)
                    {
                        disks.Add(new Disk(diskNumber, ephemeral, deviceName, mappingName));
                    }
                }
            }

            /// <summary>
            /// One disk of the block device mapping.
            /// </summary>
            public class Disk
            {
                public Disk(int diskNumber, bool ephemeral, string deviceName, string mappingName)
                {
                    this.DiskNumber = diskNumber;
                    this.Ephemeral = ephemeral;
                    this.DeviceName = deviceName;
                    this.MappingName = mappingName;
                }

                public int DiskNumber { get; private set; }
                public bool Ephemeral { get; private set; }
                public string DeviceName { get; private set; }
                public string MappingName { get; private set; }
            }
        }

        /// <summary>
        /// Runs external commands.
        /// </summary>
        public static class RunExternalCommands
        {
            /// <summary>
            /// Runs the command with no window and waits for it. A command that can't be started
            /// throws.
            /// </summary>
            /// <param name="command">Program to run</param>
            /// <param name="arguments">Its arguments</param>
            /// <param name="errorMessage">What it wrote to its error and output streams</param>
            /// <returns>Its exit code</returns>
            public static int RunExternalCmd(string command, string arguments, out string errorMessage)
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = command;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();

                    // Output is read on another thread so that neither full pipe blocks the command.
                    var output = process.StandardOutput.ReadToEndAsync();
                    string errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    errorMessage = errors + output.Result;
                    return process.ExitCode;
                }
            }
        }

        /// <summary>
        /// Maps each key to the same value.
        /// </summary>
        public static Dictionary<TKey, TValue> CreateDictionaryFromArray<TKey, TValue>(TKey[] keys, TValue value, int capacity)
        {
            var dictionary = new Dictionary<TKey, TValue>(capacity);
            foreach (TKey key in keys)
            {
                dictionary[key] = value;
            }
            return dictionary;
        }

        /// <summary>
        /// Returns the body of a web response as a string.
        /// </summary>
        public static string ReadResponseStream(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Creates a new empty temporary file and returns its path.
        /// </summary>
        public static string GenerateTempFile()
        {
            try
            {
                return Path.GetTempFileName();
            }
            catch (Exception e)
            {
                throw new TempFileException("Could not create a temporary file.", e);
            }
        }

        /// <summary>
        /// Deletes a file made by GenerateTempFile.
        /// </summary>
        public static void RemoveTempFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Finds the highest of the listed versions that is not above the given version.
        /// </summary>
        /// <param name="version">The version to match, e.g. the OS version</param>
        /// <param name="versions">The listed versions</param>
        /// <param name="bestMatchIndex">Index of the best match in versions</param>
        /// <returns>Whether any listed version qualifies</returns>
        public static bool TryGetBestVersionMatch(string version, string[] versions, out int bestMatchIndex)
        {
            Version target = new Version(version);
            var indexes = new SortedList<Version, int>(new DescendingComparer<Version>());
            for (int i = 0; i < versions.Length; i++)
            {
                indexes[new Version(versions[i])] = i;
            }

            foreach (KeyValuePair<Version, int> entry in indexes)
            {
                if (entry.Key <= target)
                {
                    bestMatchIndex = entry.Value;
                    return true;
                }
            }

            bestMatchIndex = -1;
            return false;
        }

        /// <summary>
        /// Changes a Windows service's start mode through WMI, e.g. to "Disabled".
        /// </summary>
        public static void SetServiceStartMode(string serviceName, string startMode)
        {
            using (ManagementObject service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + serviceName + "'")))
            {
                ManagementBaseObject parameters = service.GetMethodParameters("ChangeStartMode");
                parameters["StartMode"] = startMode;
                ManagementBaseObject result = service.InvokeMethod("ChangeStartMode", parameters, null);
                uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
                if (returnValue != 0)
                {
                    throw new ApplicationException("ChangeStartMode of " + serviceName + " returned " + returnValue);
                }
            }
        }
    }
}
