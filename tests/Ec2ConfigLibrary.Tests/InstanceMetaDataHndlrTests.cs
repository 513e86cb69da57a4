/*
 * InstanceMetaDataHndlr is driven against a MetadataService that serves files from a temporary
 * folder over loopback HTTP, so each metadata path answers with the text written for it. The first
 * test checks that CacheMetadata trims values, derives region, VPC, license and user data, and
 * appends block-device mappings to the static Util.SystemDetails. The second checks single
 * lookups, license parsing of odd identity documents, the VPC check while the default proxy is
 * unusable, and the failure on a missing path. The third checks XPath extraction.
 */
using System;
using System.Net;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class InstanceMetaDataHndlrTests
    {
        /// <summary>
        /// A system proxy that nothing answers on and that no address bypasses.
        /// </summary>
        private sealed class DeadProxy : IWebProxy
        {
            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // Requests sent through this proxy get no answer. The IsInVpc assertion below
                // therefore checks that the lookup still works while the default proxy is
                // unusable.
                return new Uri("http://127.0.0.1:9");
            }

            public bool IsBypassed(Uri host)
            {
                return false;
            }
        }

        [Fact]
        public void CacheMetadataFillsSystemDetails()
        {
            using (var service = new MetadataService())
            {
                // The zone us-east-1a yields the region us-east-1 below: the trailing zone letter
                // is dropped.
                service.Write("meta-data/placement/availability-zone", "us-east-1a");
                // Surrounding spaces and newlines are written on purpose; the asserted values show
                // that CacheMetadata trims them.
                service.Write("meta-data/instance-id", " i-0123 \n");
                service.Write("meta-data/ami-id", "ami-42\n");
                service.Write("meta-data/instance-type", "m5.large\n");
                // A vpc-id under a MAC's interface folder is what makes IsInVpc true here.
                service.Write("meta-data/network/interfaces/macs/0a:00:00:00:00:01/vpc-id", "vpc-1");
                // Four mapping entries are written, but only three disks are added: the assertion
                // below shows that the ami entry is not recorded as a disk.
                service.Write("meta-data/block-device-mapping/ami", "/dev/sda1");
                service.Write("meta-data/block-device-mapping/ebs1", "xvdf");
                service.Write("meta-data/block-device-mapping/ephemeral0", "xvdb");
                service.Write("meta-data/block-device-mapping/root", "/dev/sda1");
                service.Write("user-data", "  <powershell>hi</powershell>\n");
                // The identity document lists the BYOL billing code constant, which CacheMetadata
                // maps to BringYourOwnLicense.
                service.Write("dynamic/instance-identity/document", "{\"billingProducts\":[\"" + InstanceMetaDataHndlr.ByolWindowsInstanceBillingProductCode + "\"]}");
                // DriveMappings is static state that other tests also fill, so only the disks this
                // call appends are checked.
                int disksBefore = Util.SystemDetails.DriveMappings.Disks.Length;

                new InstanceMetaDataHndlr().CacheMetadata();

                Assert.Equal("us-east-1", Util.SystemDetails.InstanceRegion);
                Assert.Equal("i-0123", Util.SystemDetails.InstanceId);
                Assert.Equal("ami-42", Util.SystemDetails.AmiId);
                Assert.Equal("m5.large", Util.SystemDetails.InstanceType);
                Assert.True(Util.SystemDetails.IsInVpc);
                Assert.Equal(Util.LicenseType.BringYourOwnLicense, Util.SystemDetails.WindowsLicenseType);
                Assert.Equal("<powershell>hi</powershell>", Util.SystemDetails.UserData);

                Util.SystemDetails.Disk[] disks = Util.SystemDetails.DriveMappings.Disks;
                Assert.Equal(disksBefore + 3, disks.Length);
                // String.Join with start index disksBefore and count 3 picks only the new disks.
                // Each is shown as name, ephemeral flag (true only for ephemeral0) and device
                // name, in the order ebs1, ephemeral0, root.
                Assert.Equal("ebs1 False xvdf|ephemeral0 True xvdb|root False /dev/sda1", string.Join("|", Array.ConvertAll(
                    disks, d => d.MappingName + " " + d.Ephemeral + " " + d.DeviceName), disksBefore, 3));
            }
        }

        [Fact]
        public void LicenseVpcAndMissingPaths()
        {
            using (var service = new MetadataService())
            {
                var handler = new InstanceMetaDataHndlr();
                service.Write("meta-data/network/interfaces/macs/0a:00:00:00:00:01/subnet-id", "subnet-1");
                // A billing code other than the BYOL constant gives ProvidedByAmazon, and so does
                // a null list. Text that is not JSON gives Unknown.
                service.Write("dynamic/instance-identity/document", "{\"billingProducts\":[\"bp-6fa54006\"]}");

                Assert.Equal("subnet-1", handler.GetMetaData("meta-data/network/interfaces/macs/0a:00:00:00:00:01/subnet-id", false));
                Assert.Equal(Util.LicenseType.ProvidedByAmazon, handler.GetWindowsLicenseType());
                // At this point only a subnet-id exists under the MAC folder, so no vpc-id is
                // found and the check returns false.
                Assert.False(handler.IsInVpc());

                service.Write("dynamic/instance-identity/document", "{\"billingProducts\":null}");
                Assert.Equal(Util.LicenseType.ProvidedByAmazon, handler.GetWindowsLicenseType());
                service.Write("dynamic/instance-identity/document", "not json");
                Assert.Equal(Util.LicenseType.Unknown, handler.GetWindowsLicenseType());

                service.Write("meta-data/network/interfaces/macs/0a:00:00:00:00:01/vpc-id", "vpc-1");
                // The process-wide default proxy is saved here and restored in finally, so later
                // tests are not left with DeadProxy.
                IWebProxy systemProxy = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new DeadProxy();
                try
                {
                    Assert.True(handler.IsInVpc());
                }
                finally
                {
                    WebRequest.DefaultWebProxy = systemProxy;
                }

                Assert.False(handler.HasMetaData("meta-data/missing"));
                // With the extra arguments 2 and 0, the lookup of an absent path ends in
                // ApplicationException instead of returning a value.
                Assert.Throws<ApplicationException>(() => handler.GetMetaData("meta-data/missing", false, 2, 0));
            }
        }

        [Fact]
        public void GetDataInTagReadsFirstNodeOrNull()
        {
            using (new TempInstall())
            {
                var handler = new InstanceMetaDataHndlr();
                // Two b nodes match, and only the first one's text is returned.
                Assert.Equal("x", handler.GetDataInTag("/a/b", "<a><b>x</b><b>y</b></a>"));
                Assert.Null(handler.GetDataInTag("/a/c", "<a><b>x</b></a>"));
                // Input that does not parse as XML gives null, not an exception.
                Assert.Null(handler.GetDataInTag("/a/b", "not xml"));
            }
        }
    }
}
