using System.Diagnostics.CodeAnalysis;

namespace Ec2ConfigLibrary.Utils
{
    using System;
    using System.Collections.Generic;
    using Amazon.EC2Services.Config.ConsoleLogger;
    using Ec2ConfigLibrary.Model;
    using Microsoft.Win32;

    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;

    /// <summary>
    /// This class updates config files based on EC2 environment.
    /// e.g. current working folder, username for admin.
    /// </summary>
    public class SettingsUpdator
    {
        /// <summary>
        /// Post sysprep cmd filename.
        /// </summary>
        private const string PostSysprepCmdFile = @"Scripts\PostSysprep.cmd";

        /// <summary>
        /// Sysprep2008 xml filename.
        /// </summary>
        private const string Sysprep2008XmlFile = "sysprep2008.xml";

        /// <summary>
        /// BundleConfig xml filename.
        /// </summary>
        private const string BundleConfigFile = @"Settings\BundleConfig.xml";

        /// <summary>
        /// EC2Config's registry key.
        /// </summary>
        private const string Ec2ConfigRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config\";

        /// <summary>
        /// Key name to check whether config is done.
        /// </summary>
        private const string ConfigurationDoneRegKey = @"configured";

        /// <summary>
        /// Name of windir environment variable.
        /// </summary>
        private const string WinDirEnvName = "windir";

        /// <summary>
        /// Find out settings from registry and configure config files accodingly.
        /// </summary>
        public void UpdateConfigFiles()
        {
            try
            {
                // The marker is read before any file is touched, so the templates are rewritten at
                // most once per machine. A missing value or any text other than "true" counts as
                // not yet configured.
                if (Registry.GetValue(Ec2ConfigRegKey, ConfigurationDoneRegKey, null) == null
                    || Registry.GetValue(Ec2ConfigRegKey, ConfigurationDoneRegKey, null).ToString() != "true")
                {
                    // The marker is set only after the update, so if a template update below throws,
                    // the update is retried on the next run.
                    var majorVersion = Environment.OSVersion.Version.Major;

                    // updation for windows 2008
                    if (majorVersion == 6)
                    {
                        // Only major version 6 is handled here. On any other major version the
                        // marker is still set and no files change.
                        this.Win2008();
                    }

                    // indicate files are updated so that updation wont take place next time config is run
                    Registry.SetValue(Ec2ConfigRegKey, ConfigurationDoneRegKey, "true", RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so callers still see the exception. The
                // message names the registry key even when the failure came from a file operation.
                LogWriter.Instance().WriteToLog(string.Format("Could not open {0} registry key, exception : {1}", Ec2ConfigRegKey, ex));
                throw;
            }
        }

        /// <summary>
        /// Update files for Windows 2008/2012.
        /// </summary>
        private void Win2008()
        {
            // The trailing backslash keeps the default directory in the same form as a path read
            // from the registry, so Path.Combine joins it correctly.
            var assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\";
            // Each registry value falls back to a default when it is absent: the entry assembly's
            // folder, the bundled PostSysprep.cmd, and the windir environment variable.
            var installDir = Registry.GetValue(Ec2ConfigRegKey, "installdir", assemblyPath).ToString();
            var sysprepCommand = Registry.GetValue(Ec2ConfigRegKey, "SetupCompleteCommands", PostSysprepCmdFile).ToString();
            var windowsDir = Registry.GetValue(Ec2ConfigRegKey, "WindowsDir", Environment.GetEnvironmentVariable(WinDirEnvName)).ToString();

            this.UpdateSysprepFile(installDir);
            this.UpdateWinUpdateFile(installDir);
            this.UpdateBundleConfig(installDir);

            // Runs only after the three templates are filled, so an exception from any of them
            // (such as a missing file) leaves SetupComplete.cmd unchanged.
            this.InsertSetupCompleteCommands(installDir, windowsDir, sysprepCommand);
        }

        /// <summary>
        /// Inserts the setup complete commands.
        /// </summary>
        /// <param name="installDir">The install dir.</param>
        /// <param name="windowsDir">The windows dir.</param>
        /// <param name="commandFileName">Name of the command file.</param>
        private void InsertSetupCompleteCommands(string installDir, string windowsDir, string commandFileName)
        {
            var path = Path.Combine(windowsDir, "Setup\\Scripts");
            var filePath = Path.Combine(path, "SetupComplete.cmd");
            var command = string.Format("call \"{0}\"", Path.Combine(installDir, commandFileName));
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (File.Exists(filePath))
            {
                // Comparisons are whole-line and exact, so a line that differs only in case or
                // spacing counts as a different line.
                var lineList = new List<string>(File.ReadAllLines(filePath));
                // List.Remove deletes only the first matching line, so a second copy of this call
                // stays in the file.
                lineList.Remove(@"call ""C:\Program Files\Amazon\Ec2ConfigService\DisableWinUpdate.cmd""");
                // The duplicate check makes repeated runs idempotent: the call line is added at
                // most once.
                if (!lineList.Contains(command))
                {
                    lineList.Add(command);
                }
                File.WriteAllLines(filePath, lineList.ToArray());
            }
            else
            {
                // On a new file, the blank lines before and after keep the call on a line of its
                // own.
                File.AppendAllText(filePath, Environment.NewLine + command + Environment.NewLine);
            }
        }

        /// <summary>
        /// Removes the setup complete commands.
        /// </summary>
        /// <param name="installDir">The install dir.</param>
        /// <param name="windowsDir">The windows dir.</param>
        /// <param name="commandFileName">Name of the command file.</param>
        public void RemoveSetupCompleteCommands(string installDir, string windowsDir, string commandFileName)
        {
            var path = Path.Combine(windowsDir, "Setup\\Scripts");
            var filePath = Path.Combine(path, "SetupComplete.cmd");

            var command = string.Format("call \"{0}\"", Path.Combine(installDir, commandFileName));
            if (Directory.Exists(path) && File.Exists(filePath))
            {
                var lineList = new List<string>(File.ReadAllLines(filePath));
                // Only the first exact match is removed. Any lines that were added alongside it
                // are left in place.
                lineList.Remove(command);
                File.WriteAllLines(filePath, lineList.ToArray());
            }
        }

        /// <summary>
        /// Update BundleConfig file.
        /// </summary>
        /// <param name="installDir">EC2 install directory.</param>
        private void UpdateBundleConfig(String installDir)
        {
            var filePath = Path.Combine(installDir, BundleConfigFile);
            // Every occurrence of the placeholder is replaced. Once a file has been filled, a
            // second pass finds nothing left to change.
            var content = File.ReadAllText(filePath).Replace(@"{:INSTALLATIONDIRPATH:}", installDir);
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// Update WinUpdate file with Admin name.
        /// </summary>
        /// <param name="installDir">EC2 install directory.</param>
        private void UpdateWinUpdateFile(String installDir)
        {
            var filePath = Path.Combine(installDir, PostSysprepCmdFile);
            // Despite the method's name, this fills the admin name into PostSysprep.cmd.
            var content = File.ReadAllText(filePath).Replace(@"{:LOCALEADMIN:}", ConfigConstants.LocalAdminAccount());
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// Update sysprep2008.xml file with correct path and value.
        /// </summary>
        /// <param name="installDir">EC2 install directory.</param>
        private void UpdateSysprepFile(String installDir)
        {
            var filePath = Path.Combine(installDir, Sysprep2008XmlFile);
            var content = File.ReadAllText(filePath).Replace(@"{:INSTALLATIONDIRPATH:}", installDir);
            // CurrentCulture.ToString() gives the culture name of the process running this code,
            // for example "en-US".
            content = content.Replace("{:LOCALE:}", System.Globalization.CultureInfo.CurrentCulture.ToString());
            content = content.Replace(@"{:LOCALEADMIN:}", ConfigConstants.LocalAdminAccount());
            File.WriteAllText(filePath, content);
        }
    }
}
