using System;
using System.Collections;


namespace Ec2ConfigLibrary.Utils
{
    public class DnsUtils
    {

        /// <summary>
        /// Mirrors the DNS_RECORD header followed by the SRV data variant, whose first field also
        /// holds an MX record's exchange name or an A record's address. The field order must match
        /// the native layout for PtrToStructure to read it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct DnsRecord
        {
            public IntPtr pNext;
            public string pName;
            public short wType; // queried record type
            public short wDataLength;
            public uint flags; // DNS_RECORD_FLAGS union
            public uint dwTtl;
            public uint dwReserved;
            public IntPtr srv_pNameTarget;
            public short srv_wPriority;
            public short srv_wWeight;
            public short srv_wPort;
            public short srv_Pad;
        }

        // Function parameter values
        private enum ErrorReturnCode
        {
            DnsErrorRcodeNoError = 0,
            DnsErrorRcodeFormatError = 9001,
            DnsErrorRcodeServerFailure = 9002,
            DnsErrorRcodeNameError = 9003,
            DnsErrorRcodeNotImplemented = 9004,
            DnsErrorRcodeRefused = 9005,
            DnsErrorRcodeYxdomain = 9006,
            DnsErrorRcodeYxrrset = 9007,
            DnsErrorRcodeNxrrset = 9008,
            DnsErrorRcodeNotauth = 9009,
            DnsErrorRcodeNotzone = 9010,
            DnsErrorRcodeBadsig = 9016,
            DnsErrorRcodeBadkey = 9017,
            DnsErrorRcodeBadtime = 9018
        }

        private static class NativeMethods
        {
            /// <summary>
            /// DnsQuery_W takes a wide-character name. Its results are a linked list allocated by
            /// the API and must be released with DnsRecordListFree.
            /// </summary>
            [System.Runtime.InteropServices.DllImport(
            "dnsapi",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            EntryPoint = "DnsQuery_W",
            ExactSpelling = true,
            SetLastError = true)]
            public static extern int DnsQuery(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
            ref string pszName,
            QueryType wType,
            QueryOptions options,
            int aipServers,
            ref IntPtr ppQueryResults,
            int pReserved);

            [System.Runtime.InteropServices.DllImport(
            "dnsapi",
            CharSet = System.Runtime.InteropServices.CharSet.Auto,
            EntryPoint = "DnsRecordListFree",
            SetLastError = true)]
            public static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);
        }

        private enum QueryOptions
        {
            DnsQueryAcceptTruncatedResponse = 1,
            DnsQueryBypassCache = 8,
            DnsQueryDontResetTtlValues = 1048576,
            DnsQueryNoHostsFile = 64,
            DnsQueryNoLocalName = 32,
            DnsQueryNoNetbt = 128,
            DnsQueryNoRecursion = 4,
            DnsQueryNoWireQuery = 16,
            DnsQueryReserved = -16777216,
            DnsQueryReturnMessage = 512,
            DnsQueryStandard = 0,
            DnsQueryTreatAsFqdn = 4096,
            DnsQueryUseTcpOnly = 2,
            DnsQueryWireOnly = 256
        }

        private enum QueryType
        {
            DnsTypeA = 1, // for returning IP addresses in the format of the A DNS resource record; Address (A) resource records
            DnsTypeCname = 5, // for returning aliases in the format of the CNAME DNS resource type
            DnsTypeMx = 15, // for returning mail exchange servers in the format of the MX DNS resource record
            DnsTypeText = 16, // for returning text in the format of the TXT DNS resource record; arbitrary text strings
            DnsTypeSrv = 33, // for returning service records in the format of the SRV DNS resource record (used for KMS)
            DnsTypePtr = 12
        }


        public static string[] GetARecords(string domain)
        {
            return GetRecords(domain, QueryType.DnsTypeA);
        }

        public static string[] GetMxRecords(string domain)
        {
            return GetRecords(domain, QueryType.DnsTypeMx);
        }

        /// <summary>
        /// SRV names use the _service._protocol prefix; this one locates KMS hosts for the domain.
        /// </summary>
        public static string[] GetSrvRecordsForKms(string domain)
        {
            return GetRecords("_VLMCS._TCP." + domain, QueryType.DnsTypeSrv);
        }

        public static string[] GetSrvRecordsForSip(string domain)
        {
            return GetRecords("_SIP._TCP." + domain, QueryType.DnsTypeSrv);
        }

        /// <summary>
        /// Returns an empty array on any query failure or parsing exception instead of throwing;
        /// only the platform check throws.
        /// </summary>
        private static string[] GetRecords(string domain, QueryType dnsQueryType)
        {
            var queryResults = IntPtr.Zero;
            var recordsIterator = IntPtr.Zero;

            // dnsapi exists only on Windows NT-based systems, so other platforms fail before any
            // native call.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new NotSupportedException();
            }

            DnsRecord record;
            ArrayList list = new ArrayList();

            try
            {
                // Query the specified DNS record
                var returnValue = NativeMethods.DnsQuery(ref domain, dnsQueryType, QueryOptions.DnsQueryBypassCache | QueryOptions.DnsQueryUseTcpOnly, 0, ref queryResults, 0);

                // A nonzero status, including name-not-found, yields an empty result; the finally
                // block still runs.
                if (returnValue != 0)
                {
                    return new string[]{};
                }

                recordsIterator = queryResults;

                // Walks the native list through pNext until the terminating null pointer.
                while (!recordsIterator.Equals(IntPtr.Zero))
                {
                    // Get the record
                    record = (DnsRecord)System.Runtime.InteropServices.Marshal.PtrToStructure(recordsIterator, typeof(DnsRecord));

                    // Check if this is the type of record we are looking for
                    if (record.wType == (short)dnsQueryType)
                    {
                        // An A record's data is its IPv4 address; SRV targets and MX exchanges are
                        // both a name pointer at the start of the data.
                        if (dnsQueryType == QueryType.DnsTypeA)
                        {
                            list.Add(new System.Net.IPAddress(record.srv_pNameTarget.ToInt64() & 0xFFFFFFFF).ToString());
                        }
                        else
                        {
                            list.Add(System.Runtime.InteropServices.Marshal.PtrToStringAuto(record.srv_pNameTarget));
                        }
                    }

                    recordsIterator = record.pNext;
                }
            }
            catch
            {
                // Discards partial results so callers never receive a half-read list.
                list = new ArrayList();
            }
            finally
            {
                // Free type 1 releases the whole record list; this runs on every exit path once a
                // list was returned.
                if (!queryResults.Equals(IntPtr.Zero))
                {
                    // Free the memory used by the DnsQuery method
                    NativeMethods.DnsRecordListFree(queryResults, 1);
                }
            }

            return (string[])list.ToArray(typeof(string));
        }
    }
}
