using System;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Plugin attribute to indicate whether a loaded type can be loaded
    /// in the plugin loading inot the Ec2Config service.
    /// </summary>
    public class Ec2ConfigPluginLoadAttribute : Attribute
    {
        /// <summary>
        /// Defaults to false, and PluginLoader rejects a type unless this is set to true.
        /// </summary>
        public bool Public { get; set; }
    }
}
