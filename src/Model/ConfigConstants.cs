using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security;
using Amazon.EC2Services.Config.ConsoleLogger;
using System;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Every path property is rebuilt from installDir on each read, so assigning InstallDirectory
    /// moves all derived paths at once.
    /// </summary>
    public static class ConfigConstants
    {
        // Start Event
        public delegate void InstanceReadyEvent(bool status);

        // Marks this configuration is completed
        public static InstanceReadyEvent ConfigurationComplete;

        // The name assigned to RPC
        public const string IpcChannelName = "Ec2ConfigServiceIPC";

        // every RPC object instance is available at and object URI
        public const string IpcEndpointName = "RequestInterface";

        // Service name
        public const string ServiceName = "Ec2Config";

        // SSM agent service name
        public const string SsmServiceName = "AmazonSSMAgent";

        /// <summary>
        /// Static variable that holds the base directory where the service was installed.
        /// </summary>
        internal static string installDir = Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]);

        private const string ScriptsDir = "Scripts";
        private const string LogFileName = "Ec2ConfigLog.txt";
        private const string AttributionFileName = "Attribution.txt";
        private const string DocFileName = "Ec2ConfigService.txt";
        private const string ConfigFileName = "config.xml";
        private const string BundleConfigFileName = "BundleConfig.xml";
        private const string LogDirectory = "Logs";
        private const string DocumentsDirectory = "Docs";
        private const string ConfigDirectory = "Settings";
        private const string PluginDirectory = "Plugins";
        private const string ExceptionDatafile = "ExceptionDataFile.xml";
        private const string DriveLetterConfig = "DriveLetterConfig.xml";
        private const string EventLogConfigXml = "EventLogConfig.xml";
        private const string WindowsIsReadyMessage = "Windows is Ready to use";
        private const string CloudWatchPluginName = "BELLATIA.EC2.Windows.CloudWatch.PlugIn";
        private const int ServiceWaitBeforeTerminateTimeMs = 1500; // 1.5 seconds
        private const int PollingIntervalMs = 1000 * 60; // 1 minute
        private const long PluginStopTimeLimitMs = 2000; // 2 seconds
        private const string StatusEnabledString = "Enabled";
        private const string StatusDisabledString = "Disabled";

        // License file key for instance license (x86)
        private const string Vlk32 = "XXXXX-XXXXX-XXXXX-XXXXX-XXXX1";

        // License file key for instance license (x64)
        private const string Vlk64 = "XXXXX-XXXXX-XXXXX-XXXXX-XXXX2";

        /// <summary>
        /// The name of the attribution file
        /// </summary>
        public static string AttributionFile
        {
            get { return Path.Combine(DocsDirectory, AttributionFileName); }
        }

        /// <summary>
        /// The name of the config file (Plugin)
        /// </summary>
        public static string BundleConfigFile
        {
            get { return Path.Combine(ConfigFileDirectory, BundleConfigFileName); }
        }

        /// <summary>
        /// The name of the config file
        /// </summary>
        public static string ConfigFile
        {
            get { return Path.Combine(ConfigFileDirectory, ConfigFileName); }
        }

        /// <summary>
        /// The directory where the config file is located.
        /// </summary>
        public static string ConfigFileDirectory
        {
            // config.xml, BundleConfig.xml, DriveLetterConfig.xml, EventLogConfig.xml and
            // ExceptionDataFile.xml all live under this folder.
            get { return Path.Combine(installDir, ConfigDirectory); }
        }

        /// <summary>
        /// The name of the documentation file
        /// </summary>
        public static string DocFile
        {
            get { return Path.Combine(DocsDirectory, DocFileName); }
        }

        /// <summary>
        /// The directory where the documentation file is located.
        /// </summary>
        public static string DocsDirectory
        {
            get { return Path.Combine(installDir, DocumentsDirectory); }
        }

        /// <summary>
        /// The location of the drive letter mappings config file.
        /// </summary>
        public static string DriveLetterConfigFile
        {
            get { return Path.Combine(ConfigFileDirectory, DriveLetterConfig); }
        }

        /// <summary>
        /// String that represents a state change to an Enabled state
        /// </summary>
        public static string Enabled
        {
            get { return StatusEnabledString; }
        }

        /// <summary>
        /// String that represents a state change to a Disabled state
        /// </summary>
        public static string Disabled
        {
            get { return StatusDisabledString; }
        }

        /// <summary>
        /// State information for the Event logging
        /// </summary>
        public static string EventLogConfig
        {
            get { return Path.Combine(ConfigFileDirectory, EventLogConfigXml); }
        }

        /// <summary>
        /// How long the service should wait between polling for a valid plugin
        /// </summary>
        public static int EventPollingInterval
        {
            get { return PollingIntervalMs; }
        }

        /// <summary>
        /// Information pertinent to the exceptions generated by the service and the plugins
        /// </summary>
        public static string ExceptionDataFile
        {
            get { return Path.Combine(ConfigFileDirectory, ExceptionDatafile); }
        }

        /// <summary>
        /// Name of the CLoud watch plugin
        /// </summary>
        public static string GetCloudWatchPluginName
        {
            get { return CloudWatchPluginName; }
        }

        /// <summary>
        /// Master switch that controls the debug output of the service - setting this to TRUE will reduce performance.
        /// </summary>
        static volatile bool globalDebugOutput;
        /// <summary>
        /// The backing field is volatile, so a change made on one thread is seen by readers on
        /// other threads without locking.
        /// </summary>
        public static bool GlobalDebugOutput
        {
            get { return globalDebugOutput; }
            set { globalDebugOutput = value; }
        }

        public static string InstallDirectory
        {
            get { return installDir; }
            // Changing this changes every path property, because they all compose from installDir
            // when read.
            set { installDir = value; }
        }

        /// <summary>
        /// The name of the log file
        /// </summary>
        public static string LogFile
        {
            get { return Path.Combine(LogFileDirectory, LogFileName); }
        }

        /// <summary>
        /// The directory where the service will write its status, notification and exception messages.
        /// </summary>
        public static string LogFileDirectory
        {
            get { return Path.Combine(InstallDirectory, LogDirectory); }
        }

        /// <summary>
        /// The directory where the Ec2Config plugins are to be placed to be found by the service
        /// </summary>
        public static string PlugInDirectory
        {
            get { return Path.Combine(installDir, PluginDirectory); }
        }

        /// <summary>
        /// The List of plugins that the service has found and is interested in
        /// </summary>
        private static List<string> pluginNameList; // Singleton
        public static List<string> PluginNameList
        {
            // Null until InitializePluginNameList has run.
            get { return pluginNameList; }
        }

        /// <summary>
        /// The maximum amount of time to let the plugin's stop method run before returning
        /// </summary>
        public static long PluginStopTimeLimit
        {
            get { return PluginStopTimeLimitMs; }
        }

        /// <summary>
        /// Directory containing scripts that can be shared
        /// </summary>
        public static string ScriptsDirectory
        {
            get { return Path.Combine(InstallDirectory, ScriptsDir); }
        }

        /// <summary>
        /// Time to wait for Settings Manager to exit, specified in milliseconds
        /// </summary>
        public static int ServiceWaitBeforeTerminateTime
        {
            get { return ServiceWaitBeforeTerminateTimeMs; }  // 1.5 seconds
        }

        /// <summary>
        /// Variable to hold the text which is displayed when Windows is ready
        /// </summary>
        public static string WindowsReadyMessage
        {
            get { return WindowsIsReadyMessage; }
        }

        /// <summary>
        /// Returns license file key for instance license
        /// </summary>
        /// <param name="arch">PC architecture</param>
        /// <returns>
        /// 64 bit key for
        /// x86 param will return the 32 bit key
        /// </returns>
        public static string GetVlk(string arch)
        {
            // If architecture is x86, return the 32 bit key
            if (arch.ToLower() == "x86")
            {
                return Vlk32;
            }
            // Both AMD64 and IA64 are 64 bit keys
            else
            {
                // Any value other than "x86" in any casing falls here, including empty or unknown
                // strings. A null arch throws before either branch is reached.
                return Vlk64;
            }
        }

        /// <summary>
        /// Sets the node lists of the plugins that the service is interested in having loaded
        /// </summary>
        /// <param name="inputList">List of plugins</param>
        public static void InitializePluginNameList(List<string> inputList)
        {
            // Copies the input, so later changes to the caller's list do not show here. A null
            // input throws ArgumentNullException.
            pluginNameList = new List<string>(inputList);
        }

        /// <summary>
        /// Returns the name of the local administrator account. Looks up the correct, well-known SID in the local machine, and returns the associated name.
        /// </summary>
        /// <returns>administrator account name, "Administrator" if the lookup fails, or null if none is found</returns>
        public static string LocalAdminAccount()
        {
            // There are three outcomes: the found name, "Administrator" when WMI throws, or null
            // when the query matches nothing. Callers must handle null.
            string adminAccountName = "";
            bool foundAccount = false;

            try
            {
                // Local WMI namespace. Connect throws if WMI is unavailable, which lands in the
                // catch below.
                ManagementScope ms = new ManagementScope(@"\\.\root\cimv2");
                ms.Connect();

                // rid=500 is the built-in Administrator account. Any account that was
                // originally Administrator will have the same rid even if renamed.
                SelectQuery query = new SelectQuery("SELECT * FROM Win32_UserAccount WHERE LocalAccount = TRUE and SID like 'S-1-5-21-%' and SID like '%-500'");
                ManagementObjectSearcher search = new ManagementObjectSearcher(ms, query);

                using (ManagementObjectCollection moCollection = search.Get())
                {
                    // If more than one account matches, the last name read wins. foundAccount is
                    // set by any match.
                    foreach (ManagementObject mo in moCollection)
                    {
                        using (mo)
                        {
                            adminAccountName = Convert.ToString(mo.GetPropertyValue("Name"));
                        }
                        foundAccount = true;
                    }
                }
            }
            catch (Exception exc)
            {
                LogWriter.Instance().WriteToLog(" Error: " + exc);
                // Returns the default name rather than null, so a WMI failure looks like a lookup
                // that found that name.
                return "Administrator";
            }

            if (foundAccount == false)
            {
                LogWriter.Instance().WriteToLog(" Error: No built-in Administrator account found, it may have been deleted");
                adminAccountName = null;
            }

            return adminAccountName;
        }

        /// <summary>
        /// Returns the name of the local administrators group.
        /// </summary>
        /// <returns>local administrators group, "Administrators" if the lookup fails, or null if none is found</returns>
        public static string LocalAdminGroup()
        {
            // Same three outcomes as LocalAdminAccount: the name, "Administrators" on a WMI
            // failure, or null when no group matches.
            string adminGroup = "";
            bool foundAdmin = false;

            try
            {
                ManagementScope ms = new ManagementScope(@"\\.\root\cimv2");
                ms.Connect();

                // rid=544 is the built-in Administrators group. Any group that was
                // originally Administrators will have the same rid even if renamed.
                SelectQuery query = new SelectQuery("SELECT * FROM Win32_Group WHERE LocalAccount = TRUE AND SID = 'S-1-5-32-544'");
                // This SID is the same on every machine, unlike the account query, which matches
                // the machine-specific S-1-5-21 prefix.
                ManagementObjectSearcher search = new ManagementObjectSearcher(ms, query);
                               
                using (ManagementObjectCollection moCollection = search.Get())
                {
                    foreach (ManagementObject mo in moCollection)
                    {
                        using (mo)
                        {
                            adminGroup = Convert.ToString(mo.GetPropertyValue("Name"));
                        }
                        foundAdmin = true;
                    }
                }
            }
            catch (Exception exc)
            {
                LogWriter.Instance().WriteToLog(" Error: " + exc);
                return "Administrators";
            }

            if (foundAdmin == false)
            {
                LogWriter.Instance().WriteToLog(" Error: No built-in Administrators group found, it may have been deleted");
                adminGroup = null;
            }

            return adminGroup;
        }

        /// <summary>
        /// The subject line is skipped when null. The thumbprint line is always written, so a null
        /// thumbprint yields just the prefix.
        /// </summary>
        public static void OutputCertificateInformation(string subjectName, string thumbprint)
        {
            var consoleLog = Ec2ConsoleLog.Instance;

            // NOTE: Empty lines are poorly handled by GetConsoleOutput API and they are
            // therefore avoided.
            if (subjectName != null)
            {
                consoleLog.WriteToConsole("RDPCERTIFICATE-SUBJECTNAME: " + subjectName, escapeItself: true);
            }

            consoleLog.WriteToConsole("RDPCERTIFICATE-THUMBPRINT: " + thumbprint, escapeItself: true);
        }

        /// <summary>
        /// Returns path of ec2config service based on the entry point
        /// assembly executable.
        /// </summary>
        /// <returns>main module path</returns>
        public static string ServicePath()
        {
            // This can differ from installDir, which comes from the first command-line argument
            // rather than the app domain base.
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
