using System;

namespace Ec2ConfigLibrary.Ipc
{
    /// <summary>
    /// IPC pair Api request which also contains the result
    /// object. This is done to abstract the signal implementation
    /// so clients can just use results and do not have to care about
    /// IPC signals.
    /// </summary>
    public class IpcActionPairs
    {
        /// <summary>
        /// Starts with an Invalid, unsignaled placeholder result, so Result is not null until
        /// someone assigns a different one.
        /// </summary>
        public IpcActionPairs(IpcActionRequest request)
        {
            this.Request = request;
            this.Result = new IpcActionResult(IpcActionResultCode.Invalid, String.Empty);
        }

        /// <summary>
        /// Stores the given result as is, including null.
        /// </summary>
        public IpcActionPairs(IpcActionRequest request, IpcActionResult result)
        {
            this.Request = request;
            this.Result = result;
        }

        public IpcActionRequest Request
        { get; set; }

        public IpcActionResult Result
        { get; set; }
    }
}
