/*
 * Defines an IPC contract where a caller requests one action, with untyped extra parameters, and
 * receives an IpcActionResult.
 */
namespace Ec2ConfigLibrary.Ipc
{
    public enum IpcActionRequest
    {
        ExecuteSysprep,
        Reboot,
        Shutdown,
        PollNow
    }

    public enum IpcActionResultCode
    {
        Invalid,
        Success,
        Fail
    }

    public interface IEc2ConfigIpcInterface
    {
        IpcActionResult RequestAction(IpcActionRequest action, params object[] parameters);
    }
}
