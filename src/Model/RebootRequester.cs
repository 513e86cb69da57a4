/*
 * Collects reboot requests from any thread into one process-wide list and signals a waiter each
 * time a request arrives. RequestReboot appends under a lock and sets an auto-reset event, which
 * releases one waiting thread and then resets. GetRequests copies the list under the same lock.
 * The lazily created Instance is the shared entry point.
 */
using System.Collections.Generic;
using System.Threading;

namespace Ec2ConfigLibrary.Model
{
    public sealed class RebootRequester
    {
        /// <summary>
        ///     Encapsulates information about a pending reboot request.
        /// </summary>
        public class RebootRequest
        {
            public RebootRequest(string requesterName, bool tryAsap)
            {
                RequesterName = requesterName;
                RequestedAsap = tryAsap;
            }
            
            public string RequesterName { get; private set; }

            public bool RequestedAsap { get; private set; }
        }

        // The list of requests the requester is currently handling. 
        private readonly List<RebootRequest> _rebootRequests = new List<RebootRequest>(10);
        private readonly object _requestsSync = new object();

        /// <summary>
        /// Auto-reset: several requests arriving before anyone waits leave the event set only once,
        /// so a woken waiter reads all pending requests through GetRequests instead of assuming one
        /// request per signal.
        /// </summary>
        private readonly AutoResetEvent _requestArrivedEventHandle = new AutoResetEvent(false);
        
        public RebootRequester()
        {}

        public WaitHandle RequestArrivedHandle
        {
            get { return _requestArrivedEventHandle; }
        }

        public void RequestReboot(RebootRequest requestInfo)
        {
            lock (_requestsSync)
            {
                _rebootRequests.Add(requestInfo);

                _requestArrivedEventHandle.Set();
            }
        }

        /// <summary>
        /// Returns a snapshot and leaves the list unchanged, so later calls include every request
        /// added so far.
        /// </summary>
        public RebootRequest[] GetRequests()
        {
            RebootRequest[] requests;
            lock (_requestsSync)
            {
                requests = _rebootRequests.ToArray();
            }

            return requests;
        }
        
        private static readonly object InstanceSyncObj = new object();
        private static volatile RebootRequester _instance;

        /// <summary>
        /// Double-checked locking. _instance is volatile, so a thread that skips the lock still
        /// sees a fully constructed object.
        /// </summary>
        public static RebootRequester Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceSyncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new RebootRequester();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
