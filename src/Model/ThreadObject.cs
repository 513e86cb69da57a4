using System;
using System.Threading;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Used to provide information for the worker thread and need to have access
    /// thread for aborting the worker if not already quit.
    /// </summary>
    public class ThreadObject
    {
        /// <summary>
        /// Both fields are public and stay null when the parameterless constructor is used.
        /// </summary>
        public Thread RunnerThread;
        public Object WorkerObject;

        public ThreadObject()
        {
        }

        public ThreadObject(Thread thread, Object workerObject)
        {
            this.RunnerThread = thread;
            this.WorkerObject = workerObject;
        }

    }
}
