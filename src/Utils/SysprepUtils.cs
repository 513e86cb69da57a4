using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using Ec2ConfigLibrary.Model;
using Amazon.EC2Services.Config.ConsoleLogger;
using Ec2ConfigLibrary.DataSets;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Static class for Sysrep utilities
    /// </summary>
    public static class SysprepUtils
    {
        /// <summary>
        /// The three element names below are matched by exact, case-sensitive name in
        /// CleanupUserAccounts.
        /// </summary>
        private const String administratorPasswordElementName = "AdministratorPassword";
        private const String localAccountsElementName = "LocalAccounts";
        private const String localAccountsPasswordElementName = "Password";

        /// <summary>
        /// The namespace of the unattend answer file's elements.
        /// </summary>
        private const String unattendNamespace = "urn:schemas-microsoft-com:unattend";

        /// <summary>
        /// These switch strings are also used as regex patterns in Regex.Replace; they contain no
        /// metacharacters, so they match literally.
        /// </summary>
        private const String SysprepSwitchShutdown = "/shutdown";
        private const String SysprepSwitchReboot = "/reboot";
        private const String SysprepSwitchQuit = "/quit";

        /// <summary>
        /// Attempts to call TryGetSysprepInfo without the preRunCmdPath parameter.
        /// This was left in for backwards compatibility with old code resorces that use this method
        /// </summary>
        public static bool TryGetSysprepInfo(BundleConfig config,
                                             bool noShutdown,
                                             out string exePath,
                                             out string ansPath,
                                             out string switches)
        {
            String preRunCmd;
            bool defaultRunInServiceProcess;
            // The pre-run command and the service-process flag are read and then discarded, so
            // older callers see the same result as before.
            return TryGetSysprepInfo(
                config, noShutdown, out preRunCmd, out exePath, out ansPath,
                out switches, out defaultRunInServiceProcess);
        }

        /// <summary>
        /// Determines if sysprep args and paths are present in the bundle config file.
        /// </summary>
        public static bool TryGetSysprepInfo(BundleConfig config,
                                             bool noShutdown,
                                             out string preRunCmdPath,
                                             out string exePath,
                                             out string ansPath,
                                             out string switches,
                                             out bool defaultRunInServiceProcess)
        {
            // Every out value starts empty or false, so a caller that gets false back never sees a
            // partial result.
            bool result = false;
            preRunCmdPath = string.Empty;
            exePath = string.Empty;
            ansPath = string.Empty;
            switches = string.Empty;
            defaultRunInServiceProcess = false;

            try
            {
                // Only the first GeneralSettings row is read; if there is none, the exception is
                // caught below and the method returns false.
                BundleConfig.SysprepRow[] sysprepExePaths = config.GeneralSettings[0].GetSysprepRows();
                string[] sysprepExeVersions = new string[sysprepExePaths.Length];
                for (int i = 0; i < sysprepExeVersions.Length; i++)
                {
                    sysprepExeVersions[i] = sysprepExePaths[i].version;
                }

                // bestMatchIndex is only used when TryGetBestVersionMatch returns true, so its
                // starting value of 0 never chooses a row by itself.
                int bestMatchIndex = 0;
                string osVersion = Environment.OSVersion.Version.ToString();
                if (Util.TryGetBestVersionMatch(osVersion, sysprepExeVersions, out bestMatchIndex))
                {
                    // do not throw error, this is an optional row,
                    // so if it does not exist or is empty, specify
                    // empty string. Clients need to throw if that
                    // is not valid
                    if (!sysprepExePaths[bestMatchIndex].IsPreSysprepRunCmdNull())
                        preRunCmdPath = sysprepExePaths[bestMatchIndex].PreSysprepRunCmd;
                    exePath = sysprepExePaths[bestMatchIndex].ExePath;
                    ansPath = sysprepExePaths[bestMatchIndex].AnswerFilePath;
                    switches = sysprepExePaths[bestMatchIndex].Switches;

                    // Only one of the two switches is replaced: if both /shutdown and /reboot
                    // appear, /shutdown wins and /reboot is left in place. For example
                    // "/generalize /oobe /shutdown" becomes "/generalize /oobe /quit".
                    if (noShutdown)
                    {
                        LogIt("noShutdown is detected. Replacing a shutdown/reboot switch...");

                        // in the noShutdown case, replace shutdown or reboot with quit
                        if (switches.IndexOf(SysprepSwitchShutdown, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            switches = Regex.Replace(switches, SysprepSwitchShutdown, SysprepSwitchQuit, RegexOptions.IgnoreCase);
                        }
                        else if (switches.IndexOf(SysprepSwitchReboot, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            switches = Regex.Replace(switches, SysprepSwitchReboot, SysprepSwitchQuit, RegexOptions.IgnoreCase);
                        }
                    }

                    // A missing DefaultRunInServiceProcess value is treated as false rather than
                    // throwing from the typed row accessor.
                    if (sysprepExePaths[bestMatchIndex].IsDefaultRunInServiceProcessNull())
                        defaultRunInServiceProcess = false;
                    else
                        defaultRunInServiceProcess = sysprepExePaths[bestMatchIndex].DefaultRunInServiceProcess;

                    result = true;
                }
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, is logged, because the return value
                // only says that something failed.
                LogIt(string.Format("Error determining sysprep component information.  Check the Sysprep settings in the config file.  Error was:\r\n{0}", e));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Call sysprep by calling the exec with the passed in args.
        /// Also puts a Sysprep.inf in the correct place for 2003.
        /// </summary>
        /// <param name="bundleConfig"></param>
        /// <param name="noShutdown"></param>
        public static void SysprepExecute(BundleConfig bundleConfig, bool noShutdown)
        {
            string sysprepExePath, ansFileExePath, sysprepArgs, preRunCmd;
            bool defaultRunInServiceProcess;
            if (TryGetSysprepInfo(
                bundleConfig, noShutdown, out preRunCmd, out sysprepExePath, out ansFileExePath,
                out sysprepArgs, out defaultRunInServiceProcess))
            {
                if (!string.IsNullOrEmpty(preRunCmd))
                {
                    // The pre-run command runs to completion before sysprep starts, and any
                    // non-zero exit code stops the run by throwing.
                    preRunCmd = StrAddQuotesIfNecessary(GetCorrectPath(preRunCmd));
                    Process p = new Process();
                    p.StartInfo.FileName = preRunCmd;
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new ApplicationException("Pre-sysprep command failed with exit code (" + p.ExitCode + ").");
                }

                // Only major versions 5 and 6 run sysprep. Any other version is only logged, and
                // the method returns without an error.
                switch (Environment.OSVersion.Version.Major)
                {
                    case 5: // win2003
                        // The SSM agent is disabled before sysprep in both branches; if that
                        // fails, it is logged and sysprep still runs.
                        DisableSsmService();
                        Sysprep2003(sysprepExePath, ansFileExePath, sysprepArgs);
                        break;
                    case 6: // win2008
                        DisableSsmService();
                        Sysprep2008(sysprepExePath, ansFileExePath, sysprepArgs);
                        break;
                    default:
                        LogIt("Cannot support Sysprep operations for Windows version '" + Environment.OSVersion.VersionString + "'");
                        break;
                }
            }
            else
            {
                throw new ApplicationException(String.Format("Could not determine sysprep component paths for OS Version {0}. "
                    + "Check the log and your bundle config parameters.", Environment.OSVersion.Version));
            }
        }

        /// <summary>
        /// We need to disable the AMZ service that runs scripts to prevent interference with sysprep.
        /// </summary>
        private static void DisableSsmService()
        {
            try
            {
                // A failure here is logged and not rethrown.
                Util.SetServiceStartMode(ConfigConstants.SsmServiceName, "Disabled");
            }
            catch (Exception e)
            {
                LogIt("Failed to disable SSM Service: " + e.Message);
            }
        }

        /// <summary>
        /// Calls the system sysprep by passing a /ansfile()/unattend and /oobe swith
        /// This was the behavior in Vista, it is still expected in 2008.
        /// Originally, the generalizePasses param was an arg switch, i.e sysprepArgs += " " + sysprepGeneralizePasses;
        /// That param should be passed via /unattend from here on.
        /// </summary>
        /// <param name="sysprepExe"></param>
        /// <param name="ansFilePath"></param>
        /// <param name="switches"></param>
        private static void Sysprep2008(string sysprepExe, string ansFilePath, string switches)
        {
            // current records which step was running when an exception happened, so the catch can
            // report it.
            string current = "Begin sysprep for 2008";
            try
            {
                // use the server install directory from the service
                current = "Gather sysprep component information.";
                                
                ansFilePath = GetCorrectPath(ansFilePath);
                sysprepExe = StrAddQuotesIfNecessary(GetCorrectPath(sysprepExe));
                // The answer file path is quoted inside the /unattend switch so that a path with
                // spaces stays one argument. For example "/unattend:C:\x y\a.xml" /oobe.
                string sysprepArgs = string.Format("\"/unattend:{0}\" {1}", ansFilePath, switches);
                       
                // We no longer create a user account here because it is now done in configure administrator password plugin

                // Start the sysprep process                
                LogIt("Sysprep command: '" + sysprepExe + "'");
                LogIt("Sysprep args: '" + sysprepArgs + "'");
                Process sysprepProcess = new Process();
                sysprepProcess.StartInfo.FileName = sysprepExe;
                sysprepProcess.StartInfo.Arguments = sysprepArgs;
                sysprepProcess.Start();
                // Sysprep's exit code is not checked. Failures to start it are logged here and
                // rethrown.
                sysprepProcess.WaitForExit();
            }
            catch (Exception e)
            {
                LogIt(string.Format("Error during cycle: {0}\r\nException was: {1}\r\nat {2}", current, e.Message, e.StackTrace));
                throw;
            }
        }


        // makes a full path if it isn't already
        private static string GetCorrectPath(string path)
        {
            // Relative paths are resolved against the install directory. Trimming happens after
            // the combine, so any leading spaces in a relative path are kept inside the combined
            // path.
            if (!Path.IsPathRooted(path))
            {
                return Path.Combine(ConfigConstants.InstallDirectory, path).Trim();
            }
            else
            {
                return path.Trim();
            }
        }

        //In order to run exe/cmd files that require command line args,
        //These args have to be put in double quotes.
        //This function assumes that the inputString either have quotes or not, doesn't have mixed.
        private static string StrAddQuotesIfNecessary(string inputString)
        {
            string resultString;
            // Only a leading quote is checked. A value that already starts with a quote is
            // returned unchanged even if it has no closing quote.
            if (inputString.StartsWith("\""))
            {
                //it already has the quote
                resultString = inputString;
            }
            else if (inputString.Contains(" "))
            {
                //it has space in between command and args, need quote               
                resultString = "\"" + inputString + "\"";
            }
            else //no quote is needed with no spaces.
            {
                resultString = inputString;
            }
            return resultString;
        }

        /// <summary>
        /// Grabs the easy to find sysrep.exe, the not so easy to find setupcl.exe for the given
        /// arch from our bundle, then sets up and calls the sysrep.exe.
        /// </summary>
        /// <param name="ansFilePath">The generated unattended answer file for sysprep execution</param>
        /// <param name="switches">Arguments for the sysprep execution</param>
        private static void Sysprep2003(string sysprepExe, string ansFilePath, string switches)
        {
            // Sysprep on 2003 reads its files from this fixed folder, so the tool, setupcl and
            // sysprep.inf are all copied here.
            const string AMAZON_SYSPREP_PATH = "C:\\sysprep";

            // Get our info from the config
            String ext = Path.GetExtension(sysprepExe);
            string dest_sysprepFilePath = Path.Combine(AMAZON_SYSPREP_PATH, "sysprep" + ext);
            string dest_setupclFilePath = Path.Combine(AMAZON_SYSPREP_PATH, "setupcl.exe");
            string dest_sysprepInfFilePath = Path.Combine(AMAZON_SYSPREP_PATH, "sysprep.inf");
            string processorArchitecture = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            string source_sysprepFilePath = GetCorrectPath(sysprepExe);
            // The setupcl source file is chosen by the PROCESSOR_ARCHITECTURE value. For example,
            // AMD64 gives setupcl-AMD64.exe under the install directory.
            string srcSetupclFilePath = GetCorrectPath("setupcl-" + processorArchitecture + ".exe");
            string srcSysprepInfFilePath = GetCorrectPath(ansFilePath);

            // Now copy over the windows 2003 sysprep and setupcl execs
            // make dirs if they don't exist
            if (!Directory.Exists(AMAZON_SYSPREP_PATH))
            {
                Directory.CreateDirectory(AMAZON_SYSPREP_PATH);
            }

            LogIt("Copying from : " + source_sysprepFilePath + " to: " + dest_sysprepFilePath);
            // Each copy overwrites any existing file, so a leftover from an earlier run is
            // replaced.
            File.Copy(source_sysprepFilePath, dest_sysprepFilePath, true);
            LogIt("Copying from : " + srcSetupclFilePath + " to: " + dest_setupclFilePath);
            File.Copy(srcSetupclFilePath, dest_setupclFilePath, true);
            LogIt("Copying from : " + srcSysprepInfFilePath + " to: " + dest_sysprepInfFilePath);
            File.Copy(srcSysprepInfFilePath, dest_sysprepInfFilePath, true);


            // Now the tricky sysprep.inf, replace the vlk first
            string sysprepInfContent = File.ReadAllText(dest_sysprepInfFilePath);
            // The placeholder is replaced in the copy only. The source answer file keeps the
            // placeholder so it can be used again.
            sysprepInfContent = sysprepInfContent.Replace("<INSERTVLKHERE>",
                                                          ConfigConstants.GetVlk(processorArchitecture));
            LogIt("Writing updated Sysprep.inf...");
            File.WriteAllText(dest_sysprepInfFilePath, sysprepInfContent);

            Process sysprepProcess = new Process();
            sysprepProcess.StartInfo.FileName = StrAddQuotesIfNecessary(dest_sysprepFilePath);
            // No answer-file switch is added here; the 2003 tool picks up sysprep.inf from its own
            // folder.
            sysprepProcess.StartInfo.Arguments = switches;
            LogIt ("Launching Sysprep...");

            sysprepProcess.Start();
            sysprepProcess.WaitForExit();
        }


        /// <summary>
        /// Only the first plugin whose name matches, ignoring case, is changed. An unknown name
        /// changes nothing and raises no error.
        /// </summary>
        public static void SetPluginState(Ec2ConfigurationSettings allSettings,
                                          string pluginName,
                                          string state)
        {
            LogIt("Changing plugin " + pluginName + " state to " + state);
            foreach (Ec2ConfigurationSettings.PluginRow plugin in allSettings.Plugin)
            {
                if (plugin.Name.ToLower() == pluginName.ToLower())
                {
                    plugin.State = state;
                    break;
                }
            }
        }

        /// <summary>
        /// Check for bundle config auto-sysprep property
        /// </summary>
        /// <returns>
        ///  true  === "yes"
        ///  false === "no" or unspecified
        /// </returns>
        public static bool IsAutoSysprep(BundleConfig currentBundleConfig)
        {
            // AutoSysprep is only read when the first GeneralSettings row has AutoResponse set.
            // Otherwise the answer is always false.
            bool auto_response_adhere = false;
            bool auto_sysprep = false;

            // Determine if bundle config has an autoResponse flag
            if (currentBundleConfig.GeneralSettings.Count > 0)
            {
                auto_response_adhere = currentBundleConfig.GeneralSettings[0].AutoResponse;
            }

            if (auto_response_adhere)
            {
                LogIt("Reading Bundle Properties from " + ConfigConstants.BundleConfigFile);
                // default properties will exist here
                foreach (BundleConfig.PropertyRow prop in currentBundleConfig.Property)
                {
                    string strname = prop.Name.ToLower();
                    string strval = prop.Value.ToLower();
                    LogIt("Processing property: " + prop.Name + " (Value: '" + strval + "')");

                    // if we are auto sysprepping, set us up as such
                    if (strname.Equals("AutoSysprep", StringComparison.CurrentCultureIgnoreCase))
                    {
                        auto_sysprep = strval.Equals("yes", StringComparison.CurrentCultureIgnoreCase);
                        // Only the first AutoSysprep property counts; any later duplicates are
                        // ignored.
                        break;
                    }
                }
            }
            return auto_sysprep;
        }

        /// <summary>
        /// Sets up bundle and sysprep settings by enabling or disabling plugins and states on a local
        /// settings object based on information from the bundle config and OS version.
        /// </summary>
        /// <param name="primaryConfigSettings"></param>
        /// <param name="bundleConfig"></param>
        public static void SetupBundleOperations(Ec2ConfigurationSettings primaryConfigSettings, BundleConfig bundleConfig)
        {
            // Major version 6 or higher counts as Vista/2008 or newer here; that affects only the
            // logged label and the RDP cert output choice below.
            bool vistaOrNewer = Environment.OSVersion.Version.Major >= 6;
            LogIt(string.Format("Setting bundle/Sysprep operations for {0}.",
                vistaOrNewer ? "Vista/2008" : "XP/2003"));

            LogIt("Reading Bundle Properties from " + ConfigConstants.BundleConfigFile);
            // default properties will exist here
            foreach (BundleConfig.PropertyRow prop in bundleConfig.Property)
            {
                LogIt("Processing property: " + prop.Name);

                string strname = prop.Name.ToLower();
                string strval = prop.Value.ToLower();

                // if the setup option is set to set RDPCerts, set them 
                if (strname.Equals("SetRDPCertificate", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (strval.Equals("yes", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Turn on RDP config, turn off cert output
                        SetPluginState(primaryConfigSettings, "Ec2ConfigureRDP", "Enabled");
                        // On Vista or newer, Ec2OutputRDPCert is left in its current state when
                        // RDP config is turned on.
                        if (!vistaOrNewer)
                        {
                            SetPluginState(primaryConfigSettings, "Ec2OutputRDPCert", "Disabled");
                        }
                    }
                    else
                    {
                        //XP and 2003 will never see this section unless manually configured that way
                        SetPluginState(primaryConfigSettings, "Ec2ConfigureRDP", "Disabled");
                        SetPluginState(primaryConfigSettings, "Ec2OutputRDPCert", "Enabled");
                    }
                }
                else if (strname.Equals("SetPasswordAfterSysprep", StringComparison.CurrentCultureIgnoreCase))
                {
                    // if the setup option is set to set password after sysprep, enable setting password
                    if (strval.Equals("yes", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A value other than "yes" leaves Ec2SetPassword unchanged; it is not
                        // turned off.
                        SetPluginState(primaryConfigSettings, "Ec2SetPassword", "Enabled");
                    }
                }
            }

            // Always ensure this plugin... should it be necessary to do so...
            SetPluginState(primaryConfigSettings, "Ec2WindowsActivate", "Enabled");
            SetPluginState(primaryConfigSettings, "Ec2HandleUserData", "Enabled");
            // Preserve boot vol plugin
            SetPluginState(primaryConfigSettings, "Ec2DynamicBootVolumeSize", "Enabled");
            SetPluginState(primaryConfigSettings, "Ec2SetMonitorAlwaysOn", "Enabled");
            
            // Changes are accepted before saving, so the saved file has no pending row states.
            primaryConfigSettings.AcceptChanges();
            DataSetXmlFile.WriteToFileSafely(primaryConfigSettings, ConfigConstants.ConfigFile);
        }

        /// <summary>
        /// Parses a simple INI file into a flat (section, key) table. Section names and keys are
        /// upper-cased when read; values keep their case. Comments are stored as keys, and the
        /// original key order is not kept.
        /// </summary>
        public class SysprepIniParser
        {
            private string iniFilePath;
            private System.Collections.Hashtable iniKeyPairs = new System.Collections.Hashtable();

            private struct IniSectionPair
            {
                public String Section;
                public String Key;
            }

            // Ctor
            public SysprepIniParser(String iniPath)
            {
                TextReader iniFile = null;
                String strLine = null;
                String currentSection = null;
                iniFilePath = iniPath;

                if (File.Exists(iniPath))
                {
                    try
                    {
                        iniFile = new StreamReader(iniPath);

                        strLine = iniFile.ReadLine();

                        while (strLine != null)
                        {
                            strLine = strLine.Trim();

                            if (strLine != "")
                            {
                                if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                                {
                                    currentSection = strLine.Substring(1, strLine.Length - 2).ToUpper();
                                }
                                else
                                {
                                    IniSectionPair isp;
                                    String[] keyPair = strLine.Split(new char[] { '=' }, 2);
                                    string propValue = null;

                                    // Keys that come before any section header are filed under
                                    // ROOT. SaveIniFile writes ROOT out as a real [ROOT] section.
                                    if (currentSection == null)
                                    {
                                        currentSection = "ROOT";
                                    }

                                    isp.Section = currentSection;
                                    isp.Key = keyPair[0].ToUpper();

                                    // A line with no '=' is stored with a null value. SaveIniFile
                                    // writes it back as a bare key.
                                    if (keyPair.Length > 1)
                                    {
                                        propValue = keyPair[1];
                                    }

                                    // A key repeated within a section keeps its last value.
                                    iniKeyPairs[isp] = propValue;
                                }
                            }
                            strLine = iniFile.ReadLine();
                        }

                    }
                    catch { }
                    finally
                    {
                        if (iniFile != null)
                            iniFile.Close();
                    }
                }
                else
                {
                    throw new FileNotFoundException("Unable to find " + iniPath);
                }
            }

            /// <summary>
            /// Adding a setting replaces any value already stored under the same section and key.
            /// Names are upper-cased to match what the parser stored.
            /// </summary>
            public void AddSetting(String sectionName, String settingName, String settingValue)
            {
                IniSectionPair isp;

                isp.Section = sectionName.ToUpper();
                isp.Key = settingName.ToUpper();

                // If the key already exists, remove it and re-add it
                if (iniKeyPairs.ContainsKey(isp))
                {
                    iniKeyPairs.Remove(isp);
                }

                iniKeyPairs.Add(isp, settingValue);
            }

            public void DeleteSetting(String sectionName, String settingName)
            {
                IniSectionPair isp;

                isp.Section = sectionName.ToUpper();
                isp.Key = settingName.ToUpper();

                if (iniKeyPairs.ContainsKey(isp))
                {
                    iniKeyPairs.Remove(isp);
                }
            }

            /// <summary>
            /// A key that is not present gives null from the Hashtable, not "0". "0" is only
            /// returned when building the lookup itself throws, for example on a null name.
            /// </summary>
            public String GetSetting(String sectionName, String settingName)
            {
                try
                {
                    IniSectionPair isp;

                    isp.Section = sectionName.ToUpper();
                    isp.Key = settingName.ToUpper();

                    return (String)(iniKeyPairs[isp]);
                }
                catch
                {
                    LogIt("Unable to find " + sectionName + " : " + settingName);
                }
                return "0";
            }

            /// <summary>
            /// The file is rebuilt from the table, so its section and key order follows the
            /// Hashtable and not the original file.
            /// </summary>
            public void SaveIniFile()
            {
                String iniFileText = "";
                System.Collections.ArrayList sectionNames = new System.Collections.ArrayList();

                // Sections are collected first so that each one gets a single header, even though
                // its keys are spread across the table.
                foreach (IniSectionPair item in iniKeyPairs.Keys)
                {
                    if (!sectionNames.Contains(item.Section))
                    {
                        sectionNames.Add(item.Section);
                    }
                }

                foreach (String sec in sectionNames)
                {
                    iniFileText = iniFileText + "[" + sec + "]\r\n";

                    foreach (IniSectionPair isp in iniKeyPairs.Keys)
                    {
                        if (isp.Section == sec)
                        {
                            String val = (String)iniKeyPairs[isp];

                            if (val != null) { val = "=" + val; }

                            iniFileText = iniFileText + isp.Key + val + "\r\n";
                        }
                    }
                    iniFileText = iniFileText + "\r\n";
                }

                using (TextWriter w = new StreamWriter(iniFilePath))
                {
                    w.Write(iniFileText);
                }
            }
        }

        /// <summary>
        /// Adds/Removes the secret password node from the sysprep answer file 
        /// </summary>
        /// <param name="ansPath"></param>
        /// <param name="addNode"></param>
        /// <param name="pwd"></param>
        public static void AddOrRemoveAdministratorNodeToSysprep(string ansPath, bool addNode, string pwd)
        {
            try
            {
                if (File.Exists(ansPath) == false)
                {
                    LogIt("ERROR: Sysprep Answer File not found at " + ansPath);
                    LogIt("  No changes made");
                    return;
                }
                LogIt("Sysprep Answer File found at " + ansPath);
                // Determine the account name 
                string localAdminName = ConfigConstants.LocalAdminAccount();

                // Find the sysprep file and insert the admin password node if it is not there            
                XmlDocument doc = new XmlDocument();

                // set up to add the AdministratorPassword node
                XmlElement adminPassword = doc.CreateElement(administratorPasswordElementName, unattendNamespace);
                XmlElement plainTextPass = doc.CreateElement("Value", unattendNamespace);
                XmlElement isPasswordPlainText = doc.CreateElement("PlainText", unattendNamespace);
                XmlText password = doc.CreateTextNode(pwd);
                XmlText isPasswordInPlainText = doc.CreateTextNode("True");
                adminPassword.AppendChild(plainTextPass);
                adminPassword.AppendChild(isPasswordPlainText);
                plainTextPass.AppendChild(password);
                isPasswordPlainText.AppendChild(isPasswordInPlainText);

                //create command string to run after sysprep
                string postSysprepCommandToBeRun = "\"C:\\Program Files\\Amazon\\Ec2ConfigService\\ScramblePassword.exe\" -u " + localAdminName;

                //create synchronous node to run ScramblePassword.exe after sysprep
                XmlElement synchCommand = doc.CreateElement("RunSynchronousCommand", unattendNamespace);
                XmlAttribute synchCommandAction = doc.CreateAttribute("wcm", "action", "http://schemas.microsoft.com/WMIConfig/2002/State");
                XmlElement createCommandPath = doc.CreateElement("Path", unattendNamespace);
                XmlElement commandOrder = doc.CreateElement("Order", unattendNamespace);
                // The "Order" text is only a placeholder. It is replaced with the first free order
                // number before the node is inserted.
                XmlText commandOrderValue = doc.CreateTextNode("Order");
                XmlText createCommandPathValue = doc.CreateTextNode(postSysprepCommandToBeRun);
                synchCommandAction.Value = "add";
                createCommandPath.AppendChild(createCommandPathValue);
                synchCommand.Attributes.Append(synchCommandAction);

                List<int> usedOrderNumbers = new List<int>();

                // The nodes above are created before Load; in .NET, Load keeps the same document
                // object, so they can still be inserted into the loaded content.
                doc.Load(ansPath);

                if (addNode)
                {
                    LogIt("ADDING Administrator password reference to Sysprep file");
                }

                bool nodesAdded = false;
                bool nodesRemoved = false;

                // The nesting walks document, component, settings and then each component inside
                // oobeSystem. Every level stops once both the add and the removal work are
                // finished.
                for (int cNode = 0; cNode < doc.ChildNodes.Count; cNode++)
                {
                    if (nodesAdded)
                    {
                        //set true for administratorPassword - both add and remove
                        if (nodesRemoved)
                        {
                            //add: set true for synchCommand : remove: always set true
                            break;
                        }
                    }

                    if (doc.HasChildNodes)
                    {
                        //child node types: components
                        foreach (XmlNode component in doc.ChildNodes[cNode])
                        {
                            if (nodesAdded)
                            {
                                //set true for administratorPassword - both add and remove
                                if (nodesRemoved)
                                {
                                    //add: set true for synchCommand : remove: always set true
                                    break;
                                }
                            }

                            if (component.HasChildNodes)
                            {
                                // An element without a "pass" attribute, such as servicing, is skipped.
                                if (component.Attributes["pass"] != null && component.Attributes["pass"].Value == "oobeSystem") // Find pass=oobeSystem
                                {
                                    //child node types: not specified
                                    foreach (XmlNode node in component.ChildNodes)
                                    {
                                        if (nodesAdded)
                                        {
                                            //set true for administratorPassword - both add and remove
                                            if (nodesRemoved)
                                            {
                                                //add: set true for synchCommand : remove: always set true
                                                break;
                                            }
                                        }

                                        if (node.HasChildNodes)
                                        {
                                            //this is nuanced only in 2003, 2008 has microsoft nodes
                                            if (node.Attributes["name"].Value == "Microsoft-Windows-Shell-Setup")
                                            {
                                                //child node types: Ec2ComputerNameShutdownAgent, accountBase
                                                XmlNode userAccountsNode = null;

                                                // Any existing password in UserAccounts is cleaned
                                                // first, so a new AdministratorPassword is never
                                                // added next to an old one.
                                                foreach (XmlNode uchild in node.ChildNodes)
                                                {
                                                    //find required userAccountsNode to look for adminpwd
                                                    if (uchild.Name == "UserAccounts")
                                                    {
                                                        //child node types: AdministratorPassword, LocalAccounts
                                                        CleanupUserAccounts(uchild, addNode);
                                                        userAccountsNode = uchild;
                                                        nodesAdded = true;
                                                        break;
                                                    }
                                                }

                                                if (addNode)
                                                {
                                                    //add administrator password node if it is found righly
                                                    //if not found add a userAccountsNode with administratorpwd node
                                                    if (userAccountsNode != null)
                                                    {
                                                        //it is either the one removed or a new one created in this run
                                                        userAccountsNode.AppendChild(adminPassword);
                                                    }
                                                    else
                                                    {
                                                        XmlElement newUserAccountsNode = doc.CreateElement("UserAccounts", unattendNamespace);
                                                        newUserAccountsNode.SetAttribute("xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                                                        newUserAccountsNode.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                                        newUserAccountsNode.AppendChild(adminPassword);
                                                        node.AppendChild(newUserAccountsNode);
                                                    }
                                                    nodesAdded = true;
                                                }
                                            }
                                            else if (node.Attributes["name"].Value == "Microsoft-Windows-Deployment")
                                            {
                                                //child node types: schemas, RunSynchronous, foldersize, schemas
                                                foreach (XmlNode pchild in node.ChildNodes)
                                                {
                                                    // Stops once the command has been added or removed.
                                                    if (nodesRemoved)
                                                    {
                                                        break;
                                                    }

                                                    if (pchild.Name == "RunSynchronous")
                                                    {
                                                        //child node types: RunSynchronousCommand
                                                        foreach (XmlNode rchild in pchild.ChildNodes)
                                                        {
                                                            if (nodesRemoved)
                                                            {
                                                                break;
                                                            }

                                                            //child node types: wcm:action, Path, Order
                                                            foreach (XmlNode child in rchild.ChildNodes)
                                                            {
                                                                if (!addNode) //will check syncroniz order only for removal
                                                                {
                                                                    if (child.Name == "Order")
                                                                    {
                                                                        //get all order number to check for my number
                                                                        try
                                                                        {
                                                                            usedOrderNumbers.Add(Convert.ToInt32(child.InnerText));
                                                                        }
                                                                        catch (Exception e)
                                                                        {
                                                                            LogIt(" Exception occured converting Order values to int from Answer file" + e);
                                                                        }
                                                                    }
                                                                    //check: command path matching with answer file path
                                                                    else if (child.Name == "Path" && child.InnerText == postSysprepCommandToBeRun)
                                                                    {
                                                                        nodesRemoved = true;
                                                                        break;
                                                                    }

                                                                    // Once the last Order of the last command has been
                                                                    // read, the scramble command is added with the
                                                                    // lowest unused order. For example, used orders 1, 2
                                                                    // and 4 give order 3.
                                                                    if (rchild.NextSibling == null && child.NextSibling == null)
                                                                    {
                                                                        //get already used rsync number and find new empty number
                                                                        int newfreeOrderNumber = 1;
                                                                        while (usedOrderNumbers.Contains(newfreeOrderNumber)) newfreeOrderNumber++;

                                                                        commandOrderValue.Value = newfreeOrderNumber.ToString();
                                                                        commandOrder.AppendChild(commandOrderValue);
                                                                        synchCommand.AppendChild(commandOrder);

                                                                        synchCommand.AppendChild(createCommandPath);

                                                                        pchild.AppendChild(synchCommand);
                                                                        nodesRemoved = true;
                                                                        break;
                                                                    }
                                                                }
                                                                else if (rchild.HasChildNodes && child.Name == "Path" && child.InnerText == postSysprepCommandToBeRun)
                                                                {
                                                                    // Removing the matching command ends the search, so
                                                                    // at most one copy of it is removed on each call.
                                                                    pchild.RemoveChild(rchild);
                                                                    nodesRemoved = true;
                                                                    break;
                                                                }
                                                            }
                                                        } //FindingValidRunSynchronous

                                                        //Done: nothing is left to be handled
                                                        if (nodesRemoved)
                                                        {
                                                            break;
                                                        }
                                                    } //Found RunSync
                                                } //foundDeploymentNodeChild
                                            } //Found Deployment node
                                        }
                                    } //LSS components keys
                                } //Found OOBE
                            }
                        } //FIND components
                    }
                } //contentnodes of answer file
                // The document is saved even when no matching node was found, so the file is
                // always rewritten.
                doc.Save(ansPath);
            }
            catch (Exception e)
            {
                LogIt(string.Format("Failed to update user account credentials in sysprep file at {0} with exception: {1}", ansPath, e.Message));
                LogIt(e.Source);
                // The failure is logged and then rethrown, so callers still see the error.
                throw;
            }
        }

        /// <summary>
        /// Cleans up user account nodes by removing the Administrator password node reference from the sysprep answer file
        /// </summary>
        /// <param name="userAccountsNode"></param>
        /// <param name="isAddAdministratorPassword"></param>
        private static void CleanupUserAccounts(XmlNode userAccountsNode, bool isAddAdministratorPassword)
        {
            if (userAccountsNode == null) return;
            // Child nodes are copied into a list first because removing from ChildNodes while
            // looping over it would skip nodes.
            List<XmlNode> childNodes = new List<XmlNode>();
            foreach (XmlNode child in userAccountsNode.ChildNodes)
            {
                childNodes.Add(child);
            }
            // UserAccounts element node
            foreach (XmlNode node in childNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    if (node.Name.Equals(administratorPasswordElementName))
                    {
                        // An existing AdministratorPassword is removed when adding too, so the
                        // caller never adds a new one next to it.
                        userAccountsNode.RemoveChild(node);
                    }
                    else if (node.Name.Equals(localAccountsElementName))
                    {
                        // Password elements are removed from every LocalAccounts subtree, whether
                        // the call is adding or removing.
                        RemoveChildElementNodesWithName(node, localAccountsPasswordElementName);
                    }
                }
            }
        }

        /// <summary>
        /// Removes all child element nodes named in the given node's ancestor tree.
        /// If the node itself is to be removed, should use node.ParentNode.RemoveChild(node)
        /// </summary>
        /// <param name="node">The node to start with (e.g. an ancestor of the Xml document tree).</param>
        /// <param name="elementName">The name to remove.</param>
        private static void RemoveChildElementNodesWithName(XmlNode node, string elementName)
        {
            if (node == null) return;
            // Removing a child while looping over the live ChildNodes can skip the sibling that
            // comes right after it.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name.Equals(elementName))
                {
                    node.RemoveChild(child);
                }
                else
                {
                    RemoveChildElementNodesWithName(child, elementName);
                }
            }
        }

        private static void LogIt(string message)
        {
            LogWriter.Instance().WriteToLog(string.Format("SysprepUtils: {0}", message));
        }
    }
}
