/*
 * Registry-backed helpers are checked against HKEY_LOCAL_MACHINE, so the tests need rights to
 * write that hive. The first test reads names and values from a scratch key. The second points the
 * EC2Config installdir and WindowsDir values at two TempInstall folders, then checks that
 * SettingsUpdator fills placeholders in the install files and appends a call line to
 * SetupComplete.cmd. It also checks that a second run changes nothing and that
 * RemoveSetupCompleteCommands takes the line out again. Both tests restore the registry in finally
 * blocks.
 */
using System.IO;
using Ec2ConfigLibrary.Utils;
using Microsoft.Win32;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// Registry.SetValue takes the full path including the hive name, while the LocalMachine
        /// methods take a path relative to the hive.
        /// </summary>
        private const string Ec2ConfigKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config";

        [Fact]
        public void RegistryProviderReadsValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ec2ConfigLibraryTests"))
            {
                key.SetValue("Name", "value");
            }
            try
            {
                Assert.Equal(new[] { "Name" }, RegistryProvider.GetValueNames(@"SOFTWARE\Ec2ConfigLibraryTests"));
                Assert.Equal("value", RegistryProvider.GetValue(@"SOFTWARE\Ec2ConfigLibraryTests", "Name"));
                // An absent value name gives null, not an exception.
                Assert.Null(RegistryProvider.GetValue(@"SOFTWARE\Ec2ConfigLibraryTests", "Missing"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ec2ConfigLibraryTests");
            }
        }

        [Fact]
        public void UpdateConfigFilesFillsTemplatesOnce()
        {
            // Whether the Amazon key already existed decides the cleanup: from an existing key
            // only the test's values are deleted, otherwise the whole tree is removed.
            bool hadKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Amazon") != null;
            using (var install = new TempInstall())
            using (var windows = new TempInstall())
            {
                // The trailing slash is kept in the stored value, and the expected call line is
                // built by appending to it, so both sides agree.
                string installDir = install.Root + "/";
                string bundle = install.Write("Settings/BundleConfig.xml", "{:INSTALLATIONDIRPATH:}");
                string postSysprep = install.Write("Scripts/PostSysprep.cmd", "net user {:LOCALEADMIN:}");
                string setupComplete = windows.Write("Setup/Scripts/SetupComplete.cmd", "echo first");
                Registry.SetValue(Ec2ConfigKey, "installdir", installDir);
                Registry.SetValue(Ec2ConfigKey, "WindowsDir", windows.Root);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Amazon\EC2Config", true))
                {
                    // Clearing configured makes UpdateConfigFiles run in full. The false argument
                    // stops DeleteValue from throwing when the value is absent.
                    key.DeleteValue("configured", false);
                }
                try
                {
                    var updator = new SettingsUpdator();
                    // Without sysprep2008.xml the update throws FileNotFoundException. The file is
                    // then written and the call is repeated.
                    Assert.Throws<FileNotFoundException>(() => updator.UpdateConfigFiles());
                    string sysprepXml = install.Write("sysprep2008.xml", "{:INSTALLATIONDIRPATH:}|{:LOCALE:}|{:LOCALEADMIN:}");
                    updator.UpdateConfigFiles();

                    string locale = System.Globalization.CultureInfo.CurrentCulture.ToString();
                    // Each placeholder is replaced: the install path, the current culture name,
                    // and Administrator for the admin account.
                    Assert.Equal(installDir + "|" + locale + "|Administrator", File.ReadAllText(sysprepXml));
                    Assert.Equal(installDir, File.ReadAllText(bundle));
                    Assert.Equal("net user Administrator", File.ReadAllText(postSysprep));
                    string call = "call \"" + installDir + "Scripts\\PostSysprep.cmd\"";
                    Assert.Equal(new[] { "echo first", call }, File.ReadAllLines(setupComplete));

                    // The template is restored, but configured is now set, so this run leaves the
                    // file unfilled and adds no second call line.
                    File.WriteAllText(bundle, "{:INSTALLATIONDIRPATH:}");
                    updator.UpdateConfigFiles();
                    Assert.Equal("{:INSTALLATIONDIRPATH:}", File.ReadAllText(bundle));
                    Assert.Equal(new[] { "echo first", call }, File.ReadAllLines(setupComplete));

                    // Removal matches the call line built from the install path and the relative
                    // script path, and it leaves other lines alone.
                    updator.RemoveSetupCompleteCommands(installDir, windows.Root, @"Scripts\PostSysprep.cmd");
                    Assert.Equal(new[] { "echo first" }, File.ReadAllLines(setupComplete));
                }
                finally
                {
                    // These DeleteValue calls throw if a value is missing. Here configured exists
                    // because the successful run above set it.
                    if (hadKey)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Amazon\EC2Config", true))
                        {
                            key.DeleteValue("installdir");
                            key.DeleteValue("WindowsDir");
                            key.DeleteValue("configured");
                        }
                    }
                    else
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Amazon");
                    }
                }
            }
        }
    }
}
