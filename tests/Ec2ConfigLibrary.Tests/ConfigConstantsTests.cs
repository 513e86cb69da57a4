/*
 * xUnit checks of the shared logger and of ConfigConstants, covering the install-folder paths,
 * volume-licence lookup, plug-in name list, built-in admin names and certificate console lines.
 * The file-based tests run inside a TempInstall and compare paths against its Root, then read back
 * the log it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.EC2Services.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class ConfigConstantsTests
    {
        /// <summary>
        /// Exactly two lines means the log file starts empty in each TempInstall and each
        /// WriteToLog call appends one line.
        /// </summary>
        [Fact]
        public void WriteToLogAppendsTimeStampedLinesToLogFileUnderInstallFolder()
        {
            using (var install = new TempInstall())
            {
                LogWriter.Instance().WriteToLog("first");
                LogWriter.Instance().WriteToLog("second");

                string[] lines = File.ReadAllLines(Path.Combine(install.Root, "Logs", "Ec2ConfigLog.txt"));
                Assert.Equal(2, lines.Length);
                // The pattern mirrors LogWriter's "yyyy-MM-dd HH:mm:ss.fff" stamp followed by ": "
                // and the message.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}: second$", lines[1]);
            }
        }

        [Fact]
        public void InstallLayoutVlkAndPluginNameList()
        {
            using (var install = new TempInstall())
            {
                Assert.Equal(Path.Combine(install.Root, "Settings", "config.xml"), ConfigConstants.ConfigFile);
                Assert.Equal(Path.Combine(install.Root, "Settings", "BundleConfig.xml"), ConfigConstants.BundleConfigFile);
                Assert.Equal(Path.Combine(install.Root, "Logs", "Ec2ConfigLog.txt"), ConfigConstants.LogFile);
                Assert.Equal(Path.Combine(install.Root, "Plugins"), ConfigConstants.PlugInDirectory);
                Assert.Equal(Path.Combine(install.Root, "Scripts"), ConfigConstants.ScriptsDirectory);
            }

            // Architecture names are matched without regard to case, so "x86" and "X86" give the
            // same key, while "AMD64" gives a different one.
            Assert.Equal(ConfigConstants.GetVlk("x86"), ConfigConstants.GetVlk("X86"));
            Assert.NotEqual(ConfigConstants.GetVlk("x86"), ConfigConstants.GetVlk("AMD64"));

            var names = new List<string> { "Ec2SetPassword" };
            // PluginNameList keeps its own copy: the name added to the caller's list afterwards
            // does not appear in it.
            ConfigConstants.InitializePluginNameList(names);
            names.Add("Ec2HandleUserData");
            Assert.Equal(new[] { "Ec2SetPassword" }, ConfigConstants.PluginNameList);
        }

        [Fact]
        public void LocalAdminNamesLogTheWmiFailureAndFallBackToBuiltInNames()
        {
            using (var install = new TempInstall())
            {
                // When the WMI lookup fails, an Error line is logged and the built-in English
                // names are returned instead. The fallback doesn't log the missing-administrator
                // message.
                Assert.Equal("Administrator", ConfigConstants.LocalAdminAccount());
                Assert.Equal("Administrators", ConfigConstants.LocalAdminGroup());

                string log = install.Log();
                Assert.Contains(" Error: ", log);
                Assert.DoesNotContain("No built-in Administrator", log);
            }
        }

        [Fact]
        public void CertificateLinesGoToConsoleEscapedAndWithoutNullSubject()
        {
            var output = new StringWriter();
            // Console.Out is restored in finally so that a failing assertion can't leave later
            // output captured in this StringWriter.
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // The subject is XML-escaped, so <, > and & come out as entities. A null subject
                // prints no subject line and only the thumbprint line.
                ConfigConstants.OutputCertificateInformation("CN=<host>&co", "AB12");
                ConfigConstants.OutputCertificateInformation(null, "CD34");
            }
            finally
            {
                Console.SetOut(previous);
            }

            string expected = "RDPCERTIFICATE-SUBJECTNAME: CN=&lt;host&gt;&amp;co" + Environment.NewLine
                + "RDPCERTIFICATE-THUMBPRINT: AB12" + Environment.NewLine
                + "RDPCERTIFICATE-THUMBPRINT: CD34" + Environment.NewLine;
            Assert.Equal(expected, output.ToString());
        }
    }
}
