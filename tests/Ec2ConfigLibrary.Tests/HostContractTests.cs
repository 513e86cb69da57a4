/*
 * Three coordination helpers are checked here. RebootRequester keeps reboot requests in arrival
 * order and sets a wait handle. An IpcActionPairs result stays Invalid and unsignalled until
 * SetComplete is called. ThreadSafeQueue dequeues in FIFO order and throws when it is empty.
 */
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class HostContractTests
    {
        [Fact]
        public void RebootRequestsAreKeptInOrderAndSignalled()
        {
            // RebootRequester is a shared instance, so other tests may already have added
            // requests. Counting first lets the assertions index from that offset.
            RebootRequester requester = RebootRequester.Instance;
            int before = requester.GetRequests().Length;
            var first = new RebootRequester.RebootRequest("Ec2SetPassword", false);
            var second = new RebootRequester.RebootRequest("Ec2HandleUserData", true);

            requester.RequestReboot(first);
            requester.RequestReboot(second);

            RebootRequester.RebootRequest[] requests = requester.GetRequests();
            Assert.Equal(before + 2, requests.Length);
            Assert.Same(first, requests[before]);
            Assert.Same(second, requests[before + 1]);
            // WaitOne(0) returns at once. True means the arrival handle is already set, so a
            // waiting thread would wake.
            Assert.True(requester.RequestArrivedHandle.WaitOne(0));
        }

        [Fact]
        public void IpcResultStartsInvalidAndSetCompleteSignals()
        {
            var pair = new IpcActionPairs(IpcActionRequest.ExecuteSysprep);
            Assert.Equal(IpcActionResultCode.Invalid, pair.Result.Code);
            Assert.False(pair.Result.IsComplete);
            // Before SetComplete the handle is unset, so WaitOne(0) returns false instead of
            // blocking.
            Assert.False(pair.Result.SignalHandle.WaitOne(0));

            pair.Result.SetComplete(IpcActionResultCode.Success, "done");

            Assert.Equal(IpcActionResultCode.Success, pair.Result.Code);
            Assert.Equal("done", pair.Result.Message);
            Assert.True(pair.Result.IsComplete);
            Assert.True(pair.Result.SignalHandle.WaitOne(0));
        }

        [Fact]
        public void QueueKeepsOrderAndEmpties()
        {
            var queue = new ThreadSafeQueue<int>();
            queue.Enqueue(1);
            // The array overload appends its elements after the single one, which gives 1, 2, 3,
            // 4.
            queue.Enqueue(new[] { 2, 3, 4 });
            Assert.Equal(4, queue.Count);

            Assert.Equal(1, queue.Dequeue());
            Assert.Equal(new[] { 2, 3, 4 }, queue.DequeueAll());
            Assert.Equal(0, queue.Count);
            // Dequeue on an empty queue throws; it does not return a default value.
            Assert.Throws<System.InvalidOperationException>(() => queue.Dequeue());
        }
    }
}
