using Ec2ConfigLibrary.Utils;
using System;
using System.Xml.Serialization;
using System.Runtime.Remoting.Lifetime;
namespace Ec2ConfigLibrary.Model
{
    #region Enum Definitions
    /// <summary>
    /// New runs the plugin on its own thread, while Existing runs it on the engine's main thread.
    /// </summary>
    public enum ThreadPolicy
    {
        New,
        Existing
    }

    /// <summary>
    /// Reboot marks a plugin whose work requires the machine to restart afterwards.
    /// </summary>
    public enum RebootPolicy
    {
        Reboot,
        DoNotReboot
    }

    /// <summary>
    /// This applies only on first launch, until the setting is changed in configuration.
    /// </summary>
    public enum DefaultStatePolicy
    {
        Enabled,
        Disabled
    }
    #endregion

    /// <summary>
    /// The handler receives the new enabled or disabled state after a plugin's state changes.
    /// </summary>
    public delegate void ServicesUpdatedStateDelegate(DefaultStatePolicy newState);

    /// <summary>
    /// Obsolete. IServices interface is deprecated by IServices2. IServices2 is
    /// now fully based on enums. This class is no longer used internally by Ec2Config.
    /// This class is kept for backward compatibility.
    /// </summary>
    public interface IServices
    {
        #region Public Methods
        /// <summary>
        /// These return strings rather than enums because this interface predates IServices2 and is
        /// kept for compatibility.
        /// </summary>
        string GetThreadPolicy();
        string GetRebootPolicy();
        string GetDefaultState();

        bool ShouldExecuteBeforeReady();
        void Execute();
        /// <summary>
        /// ToString is redeclared here so that implementers have to supply a readable plugin name.
        /// </summary>
        string ToString();
        #endregion
    }
    /// <summary>
    /// IServices2 is the wrapper interface required by Ec2Config to integrate
    /// each plugin to the engine.  For simple plugins, they may only need to
    /// implement this interface in complement to the IPlugin interface.  For
    /// more advanced plugins, please consider the Extended IServices interfaces.
    /// </summary>
    public interface IServices2
    {
        #region Public Methods
        /// <summary>
        /// Plugins can be executed individual threads or the main thread
        /// </summary>
        /// <returns>ThreadPolicy</returns>
        ThreadPolicy GetThreadPolicy();

        /// <summary>
        /// Plugins that require a machine reboot can be identified
        /// here by returning Reboot.  DoNotReboot should only be used
        /// when the default Ec2Config behavior for reboots is disabled.
        /// </summary>
        /// <returns>RebootPolicy</returns>
        RebootPolicy GetRebootPolicy();

        /// <summary>
        /// The desired default state for this plugin upon 
        /// first launch.  This value can be changed by Ec2Config
        /// settings but once changed, this value will no longer apply.
        /// A call to GetState() will always return the active configured 
        /// value
        /// </summary>
        /// <returns>DefaultStatePolicy</returns>
        DefaultStatePolicy GetDefaultState();

        /// <summary>
        /// This method allows a plugin to indicate whether 
        /// it should execute prior to BELLATIA notification of 
        /// instance ready.  
        /// </summary>
        /// <returns>Whether to execute before instance ready</returns>
        bool ShouldExecuteBeforeReady();

        /// <summary>
        /// This will be called upon plugin execution
        /// </summary>
        void Execute();

        #endregion
    }
}
