using System;
using System.Threading;

namespace Ec2ConfigLibrary.Ipc
{
    /// <summary>
    /// Represents command request API result.
    /// </summary>
    public class IpcActionResult : MarshalByRefObject
    {
        public ManualResetEvent SignalHandle;
        public bool IsComplete;
        public IpcActionResultCode Code;
        public string Message;


        /// <summary>
        /// The handle starts unset, so a waiter blocks until SetComplete runs.
        /// </summary>
        public IpcActionResult(IpcActionResultCode code, string message)
        {
            Code = code;
            Message = message;
            SignalHandle = new ManualResetEvent(false);
        }

        /// <summary>
        /// Sets code and message as complete value.
        /// </summary>
        /// <param name="code">Result code value</param>
        /// <param name="statusMessage">Result status description</param>
        public void SetComplete(IpcActionResultCode code, string statusMessage)
        {
            this.Code = code;
            this.Message = statusMessage;
            this.IsComplete = true;
            // Signal last, so a thread released by the handle already sees the final code, message
            // and IsComplete.
            this.SignalHandle.Set();
        }
    }
}
