using System;
namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// This interface is deprecated.
    /// Use IStoppablePlugin.
    /// </summary>
    [Obsolete("This interface has been deprecated.  A new signaling mechanism is provied for threads spawned from EC2config.  Please implement interface IStoppablePlugin if your Plugin needs to execute on a separate thread and be signaled when service is being shutdown.")]
    public interface ISoftStopThread
    {
        /// <summary>
        /// Threads started by the engine are now signalled through IStoppablePlugin.RequestStop
        /// instead of this method.
        /// </summary>
        void RequestStop();
    }

    /// <summary>
    /// Plugin needs to implement this interface if the plugin launches threads outside
    /// of Ec2Config main thread to do its work. Ec2Config will call RequestStop() when
    /// Ec2Config is shutting down and wait for a while.
    /// 
    /// Note, this interface will be very rare. In most cases, IPlugin is sufficient.
    /// </summary>
    public interface IStoppablePlugin
    {
        /// <summary>
        /// The second Obsolete argument is true, so any call to this member fails to compile while
        /// implementers still have to declare it.
        /// </summary>
        [Obsolete("This turns out to be a bad design. Plugin should not set time for Ec2Config to wait.", true)]
        int GetExpectedWaitTimeMs();

        /// <summary>
        /// Ec2Config engine will call this funtion to suggest the the default policy
        /// of how much time it will wait for a plugin exiting when shutting down. 
        /// The maximum wait time
        /// of any plugin's SetExpectedWaitTimeMs() is what Ec2Config will really wait. 
        /// However, this is only a suggestion. If user configured longer wait time, the
        /// plugin must accommodate the new setting as well.
        /// </summary>
        void SetExpectedWaitTimeMs(long timeMs);

        /// <summary>
        /// Ec2Config will call this method to request the plugin stop AFTER FINISHING A WORK ITEM
        /// 
        /// Example:
        /// A plugin scans through 10,000 customer records (work item). Ec2Config will block calling
        /// this method until all 10,000 customers are processed. This is to ensure the work item
        /// won't be left half done. This provides atomicity of the work item, making sure that
        /// work item will either be run entirely or not at all.
        /// 
        /// When the plugin is ready to exit, it must return from call ('quick quit')
        /// </summary>
        void RequestStop();
    }


}
