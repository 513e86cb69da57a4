/*
 * Two Windows-only helpers are checked on a platform without their services. The KMS SRV lookup
 * throws NotSupportedException. FirewallManager.GetInstance writes a failure line to the install
 * log and then throws.
 */
using System;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void DnsLookUpsAreRefusedOffWindows()
        {
            Assert.Throws<NotSupportedException>(() => DnsUtils.GetSrvRecordsForKms("example.com"));
        }

        [Fact]
        public void FirewallManagerLogsAndRethrowsWithoutCom()
        {
            using (var install = new TempInstall())
            {
                Assert.ThrowsAny<Exception>(() => FirewallManager.GetInstance());
                Assert.Contains("Failed to get firewall manager.", install.Log());
            }
        }
    }
}
