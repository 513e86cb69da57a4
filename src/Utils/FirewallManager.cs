/*
 * Manages one outbound Windows Firewall block rule through the COM firewall policy. GetInstance
 * lazily creates a single static policy object that every FirewallManager it returns shares, so it
 * must run before any instance method touches the rules. ConfigureAmazonKmsBlockRules adds the
 * rule only when no rule with its name exists, and RemoveAmazonKmsBlockRules deletes it by name.
 * Both find the rule through GetAmazonKmsBlockRule. Failures are logged and then rethrown to the
 * caller.
 */
using System;

namespace Ec2ConfigLibrary.Utils
{
    public class FirewallManager
    {
        private const string FirewallPolicy2ProgramId = "HNetCfg.FwPolicy2";
        private const string FirewallRuleProgramId = "HNetCfg.FWRule";
        private const string AmazonKmsRuleName = "Elastic Compute Cloud - BYOL KMS (TCP-Out)";
        private const string AmazonKmsRuleDescription = "Block rule for BYOL EC2 instances.";
        private const string AmazonKmsRuleGroup = "Amazon Web Services";
        private const NetFwTypeLib.NET_FW_RULE_DIRECTION_ AmazonKmsRuleDirection = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
        private const NetFwTypeLib.NET_FW_IP_PROTOCOL_ AmazonKmsRuleProtocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
        private const string AmazonKmsRuleLocalAddresses = "*";
        private const string AmazonKmsRuleLocalPorts = "*";
        private const string AmazonKmsRuleRemoteAddresses = "169.254.169.250/255.255.255.254";
        private const string AmazonKmsRuleRemotePorts = "1688";
        private const string AmazonKmsRuleInterfaceType = "All";
        private const NetFwTypeLib.NET_FW_ACTION_ AmazonKmsRuleAction = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
        private const bool AmazonKmsRuleEnabled = true;

        public static readonly Version MinSupportedOsVersion = new Version(6, 0); // Vista/Win2008 and above
        /// <summary>
        /// Shared by all instances and null until the first successful GetInstance call; a failed
        /// creation leaves it null, so the next call tries again.
        /// </summary>
        private static NetFwTypeLib.INetFwPolicy2 firewallPolicy;

        /// <summary>
        /// Private so that instances come only from GetInstance, which makes sure the policy exists
        /// first.
        /// </summary>
        private FirewallManager() { }

        public static FirewallManager GetInstance()
        {
            if (firewallPolicy == null)
            {
                try
                {
                    firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallPolicy2ProgramId));
                }
                catch (Exception ex)
                {
                    Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Failed to get firewall manager. Error: " + ex.Message);
                    // A bare throw rethrows the original exception with its stack trace after it
                    // has been logged.
                    throw;
                }
            }
            // Each call returns a new wrapper, but all wrappers work on the same static policy.
            return new FirewallManager();
        }

        [Obsolete("This is a temporary solution before KMS locked down for BYOL instances.")]
        public void ConfigureAmazonKmsBlockRules()
        {
            try
            {
                var rules = firewallPolicy.Rules;
                // Checking by name first keeps repeated calls from adding duplicate rules.
                if (GetAmazonKmsBlockRule(rules) == null)
                {
                    var rule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallRuleProgramId));
                    rule.Name = AmazonKmsRuleName;
                    rule.Grouping = AmazonKmsRuleGroup;
                    rule.Description = AmazonKmsRuleDescription;
                    rule.Direction = AmazonKmsRuleDirection;
                    // The rule's Protocol property takes an int, so the enum value is cast.
                    rule.Protocol = (int)AmazonKmsRuleProtocol;
                    rule.LocalAddresses = AmazonKmsRuleLocalAddresses;
                    rule.LocalPorts = AmazonKmsRuleLocalPorts;
                    rule.RemoteAddresses = AmazonKmsRuleRemoteAddresses;
                    rule.RemotePorts = AmazonKmsRuleRemotePorts;
                    rule.InterfaceTypes = AmazonKmsRuleInterfaceType;
                    rule.Action = AmazonKmsRuleAction;
                    rule.Enabled = AmazonKmsRuleEnabled;
                    rules.Add(rule);
                }
            }
            catch (Exception ex)
            {
                Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Failed to configure firewall rule. Error: " + ex.Message);
                throw;
            }
        }

        public void RemoveAmazonKmsBlockRules()
        {
            try
            {
                var rules = firewallPolicy.Rules;
                var amazonKmsBlockRule = GetAmazonKmsBlockRule(rules);
                if (amazonKmsBlockRule != null)
                {
                    // The rule is removed by name, the same name used to find it.
                    rules.Remove(amazonKmsBlockRule.Name);
                }
            }
            catch (Exception ex)
            {
                Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Failed to remove firewall rule. Error: " + ex.Message);
                throw;
            }
        }

        public NetFwTypeLib.INetFwRule GetAmazonKmsBlockRule(NetFwTypeLib.INetFwRules rules)
        {
            NetFwTypeLib.INetFwRule tempRule = null;
            // Scans every rule without stopping early, so if several share the name the last one
            // found is returned; returns null when none match.
            foreach (NetFwTypeLib.INetFwRule rule in rules)
            {
                if (rule.Name.Equals(AmazonKmsRuleName)) {
                    tempRule = rule;
                }
            }

            return tempRule;
        }
    }
}
