/*
 * SysprepUtils is checked against BundleConfig data sets built from XML text. The tests cover
 * choosing a Sysprep row by OS version and rewriting its switches, and running the pre-run command
 * before Sysprep. They also cover turning bundle properties into plugin states in the config file,
 * editing an INI-style policy file, and adding or removing the administrator password in an
 * unattend answer file. Bundle wraps fragments in a BundleConfig root and SysprepRow builds one
 * Sysprep element, so each test spells out only what differs. TempInstall points ConfigConstants
 * at a scratch folder, which the code under test uses for its log and relative paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class SysprepUtilsTests
    {
        /// <summary>
        /// Rows are versioned relative to the running OS, so the tests hold on any machine.
        /// </summary>
        private static readonly Version Os = Environment.OSVersion.Version;

        private static BundleConfig Bundle(string content)
        {
            var config = new BundleConfig();
            config.ReadXml(new StringReader("<BundleConfig>" + content + "</BundleConfig>"));
            return config;
        }

        /// <summary>
        /// extra is inserted inside the Sysprep element, for optional children such as
        /// PreSysprepRunCmd or DefaultRunInServiceProcess.
        /// </summary>
        private static string SysprepRow(string version, string exe, string switches, string extra = "")
        {
            return "<Sysprep version=\"" + version + "\"><ExePath>" + exe + "</ExePath><AnswerFilePath>unattend.xml</AnswerFilePath><Switches>"
                + switches + "</Switches>" + extra + "</Sysprep>";
        }

        [Fact]
        public void TryGetSysprepInfoPicksHighestVersionNotAboveOs()
        {
            // If the OS is, say, 10.0, the rows are 9.0, 10.0 and 11.0. The chosen row is 10.0,
            // the highest version not above the OS.
            BundleConfig config = Bundle("<GeneralSettings><AutoResponse>true</AutoResponse>"
                + SysprepRow((Os.Major - 1) + ".0", "older.exe", "/oobe /shutdown")
                + SysprepRow(Os.Major + "." + Os.Minor, "match.exe", "/generalize /oobe /Shutdown",
                    "<PreSysprepRunCmd>pre.cmd</PreSysprepRunCmd><DefaultRunInServiceProcess>true</DefaultRunInServiceProcess>")
                + SysprepRow((Os.Major + 1) + ".0", "newer.exe", "/oobe /shutdown")
                + "</GeneralSettings>");

            string preRunCmd, exe, answerFile, switches;
            bool inServiceProcess;
            using (new TempInstall())
            {
                // With true, the shutdown switch is replaced by /quit whatever its letter case,
                // and the next test shows /reboot is replaced too. With false, the switches are
                // kept as written.
                Assert.True(SysprepUtils.TryGetSysprepInfo(config, true, out preRunCmd, out exe, out answerFile, out switches, out inServiceProcess));
                Assert.Equal("pre.cmd", preRunCmd);
                Assert.Equal("match.exe", exe);
                Assert.Equal("unattend.xml", answerFile);
                Assert.Equal("/generalize /oobe /quit", switches);
                Assert.True(inServiceProcess);

                // The shorter overload returns only the exe, the answer file and the switches.
                Assert.True(SysprepUtils.TryGetSysprepInfo(config, false, out exe, out answerFile, out switches));
                Assert.Equal("/generalize /oobe /Shutdown", switches);
            }
        }

        [Fact]
        public void TryGetSysprepInfoRebootAndMissingSettings()
        {
            string exe, answerFile, switches;
            using (new TempInstall())
            {
                BundleConfig reboot = Bundle("<GeneralSettings><AutoResponse>true</AutoResponse>"
                    + SysprepRow("1.0", "sysprep.exe", "/oobe /reboot") + "</GeneralSettings>");
                Assert.True(SysprepUtils.TryGetSysprepInfo(reboot, true, out exe, out answerFile, out switches));
                // /oobe /reboot becomes /oobe /quit, the same result a shutdown switch gives.
                Assert.Equal("/oobe /quit", switches);

                BundleConfig above = Bundle("<GeneralSettings><AutoResponse>true</AutoResponse>"
                    + SysprepRow((Os.Major + 1) + ".0", "sysprep.exe", "/oobe") + "</GeneralSettings>");
                // A row above the OS version is never picked, even when it is the only row.
                Assert.False(SysprepUtils.TryGetSysprepInfo(above, true, out exe, out answerFile, out switches));

                // When the bundle has no GeneralSettings Sysprep row at all, the method returns
                // false and sets the out strings to empty.
                Assert.False(SysprepUtils.TryGetSysprepInfo(Bundle("<Property><Name>AutoSysprep</Name><Value>Yes</Value></Property>"), true, out exe, out answerFile, out switches));
                Assert.Equal(string.Empty, exe);
                Assert.Equal(string.Empty, switches);
            }
        }

        [Fact]
        public void SysprepExecuteRunsPreRunCommandThenSysprep()
        {
            using (var install = new TempInstall())
            {
                // Shell scripts play the commands. pre.sh leaves a marker file, and sysprep.sh
                // writes its arguments only if that marker exists, so sysprep.out proves the
                // pre-run command ran first.
                string pre = install.Write("pre.sh", "#!/bin/sh\necho pre > \"$(dirname \"$0\")/pre.out\"\n");
                string failing = install.Write("fail.sh", "#!/bin/sh\nexit 3\n");
                string sysprep = install.Write("sysprep.sh", "#!/bin/sh\ntest -f \"$(dirname \"$0\")/pre.out\" && echo \"$@\" > \"$(dirname \"$0\")/sysprep.out\"\n");
                // The scripts need the execute bit before they can be started as processes.
                Process.Start("chmod", "+x " + pre + " " + failing + " " + sysprep).WaitForExit();

                SysprepUtils.SysprepExecute(Bundle("<GeneralSettings><AutoResponse>true</AutoResponse>"
                    + SysprepRow("1.0", "sysprep.sh", "/oobe /shutdown", "<PreSysprepRunCmd>pre.sh</PreSysprepRunCmd>") + "</GeneralSettings>"), false);

                // The answer file path is made absolute under the install folder and passed as
                // /unattend: ahead of the row's switches. Because false was passed, /shutdown is
                // kept as written.
                Assert.Equal("/unattend:" + Path.Combine(install.Root, "unattend.xml") + " /oobe /shutdown",
                    File.ReadAllText(Path.Combine(install.Root, "sysprep.out")).Trim());
                // Disabling the SSM Service fails here, but the failure is only logged and Sysprep
                // still runs.
                Assert.Contains("Failed to disable SSM Service", install.Log());

                // A pre-run command that exits non-zero (3 here) stops the run with
                // ApplicationException.
                Assert.Throws<ApplicationException>(() => SysprepUtils.SysprepExecute(Bundle("<GeneralSettings><AutoResponse>true</AutoResponse>"
                    + SysprepRow("1.0", "sysprep.sh", "/oobe", "<PreSysprepRunCmd>fail.sh</PreSysprepRunCmd>") + "</GeneralSettings>"), false));
            }
        }

        [Fact]
        public void SetupBundleOperationsWritesPluginStates()
        {
            using (var install = new TempInstall())
            {
                // The config folder must exist before SetupBundleOperations writes
                // ConfigConstants.ConfigFile.
                Directory.CreateDirectory(ConfigConstants.ConfigFileDirectory);
                var settings = new Ec2ConfigurationSettings();
                settings.ReadXml(new StringReader("<Ec2ConfigurationSettings>"
                    + string.Concat(new[] { "Ec2ConfigureRDP", "Ec2OutputRDPCert", "Ec2SetPassword", "Ec2WindowsActivate", "Ec2HandleUserData" }
                        .Select(name => "<Plugin><Name>" + name + "</Name><State>Disabled</State></Plugin>"))
                    + "</Ec2ConfigurationSettings>"));
                // Property values are matched without regard to case, since both Yes and yes take
                // effect.
                string properties = "<Property><Name>SetRDPCertificate</Name><Value>Yes</Value></Property>"
                    + "<Property><Name>SetPasswordAfterSysprep</Name><Value>yes</Value></Property>"
                    + "<Property><Name>AutoSysprep</Name><Value>Yes</Value></Property>";
                BundleConfig bundle = Bundle("<GeneralSettings><AutoResponse>true</AutoResponse></GeneralSettings>" + properties);

                SysprepUtils.SetupBundleOperations(settings, bundle);

                var written = new Ec2ConfigurationSettings();
                written.ReadXml(ConfigConstants.ConfigFile);
                // Every plugin starts Disabled. After the call, every plugin except
                // Ec2OutputRDPCert is Enabled, and the plugin order is kept.
                Assert.Equal("Ec2ConfigureRDP Enabled|Ec2OutputRDPCert Disabled|Ec2SetPassword Enabled|Ec2WindowsActivate Enabled|Ec2HandleUserData Enabled",
                    string.Join("|", written.Plugin.Select(plugin => plugin.Name + " " + plugin.State)));

                Assert.True(SysprepUtils.IsAutoSysprep(bundle));
                // The same properties with AutoResponse false give false, so AutoResponse also
                // decides the answer.
                Assert.False(SysprepUtils.IsAutoSysprep(Bundle("<GeneralSettings><AutoResponse>false</AutoResponse></GeneralSettings>" + properties)));
            }
        }

        [Fact]
        public void IniParserReadsEditsAndSaves()
        {
            using (var install = new TempInstall())
            {
                // Unsigned=1 comes before any section header, so it lands in the section named
                // root. The Flag lines have no equals sign.
                string ini = install.Write("policy.inf", "Unsigned=1\n[System Access]\nMinimumPasswordLength = 14\nFlag\nFlag\n[Users]\nName=Admin\n");
                var parser = new SysprepUtils.SysprepIniParser(ini);

                // Section names and key names are matched without regard to case.
                Assert.Equal("1", parser.GetSetting("root", "unsigned"));
                // The line is split at = with no trimming, so the key keeps its trailing space and
                // the value keeps its leading one.
                Assert.Equal(" 14", parser.GetSetting("system access", "MinimumPasswordLength "));
                // A line without = yields no value.
                Assert.Null(parser.GetSetting("System Access", "Flag"));
                Assert.Equal("Admin", parser.GetSetting("users", "name"));
                // Adding an existing key replaces its value, and adding to an absent section
                // creates that section.
                parser.AddSetting("System Access", "MinimumPasswordLength ", "8");
                parser.AddSetting("New", "Key", "v");
                // ROOT matches root, so Unsigned is gone after saving.
                parser.DeleteSetting("ROOT", "Unsigned");
                parser.SaveIniFile();

                var saved = new SysprepUtils.SysprepIniParser(ini);
                Assert.Equal("8", saved.GetSetting("System Access", "MinimumPasswordLength "));
                Assert.Equal("v", saved.GetSetting("NEW", "KEY"));
                Assert.Equal("Admin", saved.GetSetting("USERS", "NAME"));
                Assert.Null(saved.GetSetting("ROOT", "Unsigned"));
                // Saving writes the valueless Flag key in upper case with a CRLF line ending.
                Assert.Contains("FLAG" + "\r\n", File.ReadAllText(ini));

                // The constructor reads the file at once, so a missing path throws there.
                Assert.Throws<FileNotFoundException>(() => new SysprepUtils.SysprepIniParser(Path.Combine(install.Root, "missing.inf")));
            }
        }

        [Fact]
        public void AnswerFileAdministratorPassword()
        {
            // Elements are looked up in the unattend namespace because the file declares it as its
            // default namespace.
            const string Unattend = "urn:schemas-microsoft-com:unattend";
            using (var install = new TempInstall())
            {
                string answerFile = install.Write("unattend.xml", "<unattend xmlns=\"" + Unattend + "\"><settings pass=\"oobeSystem\">"
                    + "<component name=\"Microsoft-Windows-Shell-Setup\"><UserAccounts><AdministratorPassword><Value>old</Value></AdministratorPassword>"
                    + "<LocalAccounts><LocalAccount><Password><Value>local</Value></Password><Name>user</Name></LocalAccount></LocalAccounts></UserAccounts></component>"
                    + "<component name=\"Microsoft-Windows-Deployment\"><RunSynchronous>"
                    + "<RunSynchronousCommand><Order>1</Order><Path>a.cmd</Path></RunSynchronousCommand>"
                    + "<RunSynchronousCommand><Order>2</Order><Path>b.cmd</Path></RunSynchronousCommand>"
                    + "</RunSynchronous></component></settings></unattend>");
                Func<string, string[]> texts = name =>
                {
                    var doc = new XmlDocument();
                    doc.Load(answerFile);
                    return doc.GetElementsByTagName(name, Unattend).Cast<XmlNode>().Select(node => node.InnerText).ToArray();
                };

                // Removing twice shows the call can be repeated. Both password elements go, and
                // only one ScramblePassword.exe command is appended, as order 3.
                SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(answerFile, false, null);
                SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(answerFile, false, null);
                Assert.Empty(texts("AdministratorPassword"));
                Assert.Empty(texts("Password"));
                Assert.Equal(new[] { "1", "2", "3" }, texts("Order"));
                Assert.Contains("ScramblePassword.exe", texts("Path")[2]);
                Assert.Equal(3, texts("RunSynchronousCommand").Length);

                // Adding twice leaves one AdministratorPassword. Its inner text pw2True is the
                // newest password followed by a child holding True, and the scramble command is
                // removed again.
                SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(answerFile, true, "pw1");
                SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(answerFile, true, "pw2");
                Assert.Equal(new[] { "pw2True" }, texts("AdministratorPassword"));
                Assert.Equal(new[] { "a.cmd", "b.cmd" }, texts("Path"));

                // A missing answer file is logged, not thrown.
                SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(Path.Combine(install.Root, "missing.xml"), true, "pw");
                Assert.Contains("Sysprep Answer File not found", install.Log());
            }
        }
    }
}
