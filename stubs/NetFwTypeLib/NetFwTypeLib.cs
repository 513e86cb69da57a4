// Stand-in for NetFwTypeLib, the Windows Firewall COM type library: it declares only what
// Ec2ConfigLibrary's FirewallManager uses, so the library compiles off Windows. Nothing here
// implements these types; on Windows the firewall's COM objects do.
using System.Collections;

namespace NetFwTypeLib
{
    /// <summary>
    /// Direction of traffic that a rule applies to (Windows values).
    /// </summary>
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_OUT = 2
    }

    /// <summary>
    /// IP protocol of a rule (Windows values).
    /// </summary>
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    /// <summary>
    /// What a rule does with matching traffic (Windows values).
    /// </summary>
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0
    }

    /// <summary>
    /// The firewall policy: its collection of rules.
    /// </summary>
    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    /// <summary>
    /// The firewall's rules; enumerates INetFwRule.
    /// </summary>
    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);

        void Remove(string name);
    }

    /// <summary>
    /// One firewall rule.
    /// </summary>
    public interface INetFwRule
    {
        string Name { get; set; }
        string Grouping { get; set; }
        string Description { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        int Protocol { get; set; }
        string LocalAddresses { get; set; }
        string LocalPorts { get; set; }
        string RemoteAddresses { get; set; }
        string RemotePorts { get; set; }
        string InterfaceTypes { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        bool Enabled { get; set; }
    }
}
