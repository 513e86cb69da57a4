/*
 * Takes an install folder and a metadata address from the command line and sets them in the
 * library's static settings. It then caches instance metadata into Util.SystemDetails and prints
 * those details with each mapped disk. Last it prints a generated password and what SysprepUtils
 * reports for the bundle settings file. The two settings are assigned before anything reads
 * metadata or ConfigConstants.BundleConfigFile, so both calls see the folder and address given.
 */
using System;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Example
{
    /// <summary>
    /// Does the host's part: points the library at an install folder and a metadata address, caches
    /// the instance metadata, makes an administrator password and reads the sysprep settings.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Anything but exactly two arguments ends at once with exit code 2, before any static
            // setting is touched.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe <install folder> <metadata address, e.g. http://127.0.0.1:8111/latest/>");
                return 2;
            }

            ConfigConstants.InstallDirectory = args[0];
            InstanceMetaDataHndlr.InstanceMetadataUrlPrefix = args[1];

            // The properties printed below are read only after this call has filled them.
            new InstanceMetaDataHndlr().CacheMetadata();
            Console.WriteLine("Region:        " + Util.SystemDetails.InstanceRegion);
            Console.WriteLine("Instance id:   " + Util.SystemDetails.InstanceId);
            Console.WriteLine("AMI:           " + Util.SystemDetails.AmiId);
            Console.WriteLine("Type:          " + Util.SystemDetails.InstanceType);
            Console.WriteLine("In a VPC:      " + Util.SystemDetails.IsInVpc);
            Console.WriteLine("Licence:       " + Util.SystemDetails.WindowsLicenseType);
            // Disks hands back a copy taken under a lock, so this loop reads a fixed list.
            foreach (Util.SystemDetails.Disk disk in Util.SystemDetails.DriveMappings.Disks)
            {
                Console.WriteLine("Disk:          " + disk.MappingName + " " + disk.DeviceName + (disk.Ephemeral ? " (ephemeral)" : string.Empty));
            }

            Console.WriteLine("Password:      " + new PasswordGenerator().Generate());

            var bundleConfig = new BundleConfig();
            bundleConfig.ReadXml(ConfigConstants.BundleConfigFile);
            string exePath, answerFile, switches;
            // When this returns false, only the OS version is printed, and the auto-sysprep line
            // still runs.
            if (SysprepUtils.TryGetSysprepInfo(bundleConfig, true, out exePath, out answerFile, out switches))
            {
                Console.WriteLine("Sysprep:       " + exePath + " " + answerFile + " " + switches);
            }
            else
            {
                Console.WriteLine("Sysprep:       no row for OS version " + Environment.OSVersion.Version);
            }
            Console.WriteLine("Auto sysprep:  " + SysprepUtils.IsAutoSysprep(bundleConfig));
            return 0;
        }
    }
}
