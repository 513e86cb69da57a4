/*
 * Declares combinable shutdown flags and a single shutdown-or-reboot action whose zero value is
 * Invalid.
 */
using Ec2ConfigLibrary.Model;
using System;

namespace Ec2ConfigLibrary.Utils
{
    [Flags]
    public enum ShutdownFlags
    {
        NoFlags = 0,
        BundlePending = 1
    }

    public enum ShutdownAction
    {
        Invalid = 0,
        Shutdown = 1,
        Reboot = 2
    }
}
