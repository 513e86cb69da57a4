/*
 * Reads instance metadata over HTTP from the local metadata endpoint and copies selected values
 * into Util.SystemDetails. InstanceMetadataTokenProvider holds one session token, fetched with a
 * PUT and reused until it nears expiry. InstanceMetaDataHndlr keeps a single static provider and
 * attaches its token to each GET made by GetMetaData and HasMetaData. The typed getters wrap
 * GetMetaData, log failures and return empty or default values. CacheMetadata calls those getters
 * in turn, then fetches user data and block-device mappings, and a retrying overload of
 * GetMetaData repeats the plain call with a fixed pause between attempts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Amazon.EC2Services.Config.ConsoleLogger;
using System.Management;
using System.Runtime.InteropServices;
using Ec2ConfigLibrary.Utils;

namespace Ec2ConfigLibrary.Model
{
    #region InstanceMetadataTokenProvider

    /// <summary>
    /// Caches one session token per provider instance. useSessionToken starts true and is switched
    /// off for good once a first-time fetch yields nothing; after that every call returns null and
    /// requests go out without the token header.
    /// </summary>
    public class InstanceMetadataTokenProvider
    {
        // The maximum temporary session duration is 6 hours (21,600 seconds),
        // the maximum possible EXPIRE_SECONDS value.
        private const int EXPIRE_SECONDS = 21600;

        // The token is refreshed 60 seconds before its 6-hour lifetime ends.
        private const int REFRESH_SECONDS = 21540;

        private bool useSessionToken = true;
        private string sessionToken;
        /// <summary>
        /// Set after each fetch attempt, whether or not it succeeded, and compared against
        /// REFRESH_SECONDS to decide when to fetch again.
        /// </summary>
        private DateTime lastTokenRefresh;

        /// <summary>
        /// Returns the current token, fetching it on first use and again once more than
        /// REFRESH_SECONDS have passed since the last fetch. Example: after a fetch at t=0, a call
        /// at t=21540 s still reuses the token, while a call at t=21541 s fetches a new one.
        /// </summary>
        public String GetSessionToken()
        {
            if (!useSessionToken)
                return null;

            // Fetch the session token for the first time if we don't have it yet
            if (sessionToken == null)
            {
                sessionToken = SendSessionRequest();
                lastTokenRefresh = DateTime.UtcNow;
                // If we still don't have it, stop using session tokens so that we won't retry
                if (sessionToken == null)
                {
                    useSessionToken = false;
                    return null;
                }
            }

            // Refresh the token when we've hit its max lifetime
            else if ((DateTime.UtcNow - lastTokenRefresh).TotalSeconds > REFRESH_SECONDS)
            {
                // A refresh that returns null leaves sessionToken null, so this call returns null.
                // The next call then takes the first-fetch branch, where a second failure turns
                // session tokens off.
                sessionToken = SendSessionRequest();
                lastTokenRefresh = DateTime.UtcNow;
            }

            return sessionToken;
        }

        /// <summary>
        /// Requests a new token with a PUT whose TTL header is set to EXPIRE_SECONDS, and returns
        /// the response body on HTTP 200. It returns null on any WebException, logging the reason;
        /// only WebException is caught, so other exceptions reach the caller.
        /// </summary>
        private string SendSessionRequest()
        {
            LogWriter.Instance().WriteToLog("Attempting to fetch new session token from IMDS");
            var req = (HttpWebRequest)WebRequest.Create(InstanceMetaDataHndlr.InstanceMetadataUrlPrefix + "api/token");
            req.Headers.Add("X-bellatia-ec2-metadata-token-ttl-seconds", EXPIRE_SECONDS.ToString());
            // Clearing the proxy sends the request straight to the metadata endpoint rather than
            // through any configured proxy.
            req.Proxy = null;
            // A 5-second timeout, shorter than the 60 seconds used for metadata reads, so an
            // endpoint without token support delays the first read only briefly.
            req.Timeout = 5000;
            req.Method = "PUT";

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        LogWriter.Instance().WriteToLog("Got refreshed session token from IMDS");
                        return Util.ReadResponseStream(resp);
                    }

                    // In theory this will never occur since GetResponse() would
                    // throw an exception on a non-200 response
                    LogWriter.Instance().WriteToLog("Session request from IMDS ignored...using endpoint without session: " + resp.StatusCode);
                    return null;
                }
            }
            catch (WebException wex)
            {
                // ProtocolError means the server answered with a non-success status, so a response
                // object is available and its code is logged. Every other status, timeouts
                // included, falls through to the generic message.
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    var resp = (HttpWebResponse) wex.Response;
                    LogWriter.Instance().WriteToLog("Session request from IMDS rejected...using endpoint without session: " + resp.StatusCode);
                    return null;
                }

                LogWriter.Instance().WriteToLog("Failed to fetch IMDS session token due to timeout...using endpoint without session");
                return null;
            }
        }
    }

    #endregion


    public class InstanceMetaDataHndlr
    {

        /// <summary>
        /// Base for every URL built here, including the provider's token URL. The field is public
        /// and writable, so changing it redirects all metadata and token requests.
        /// </summary>
        public static String InstanceMetadataUrlPrefix = "http://169.254.169.254/latest/";

        /// <summary>
        /// Shared by all handler instances, so the token is fetched once per process rather than
        /// once per handler.
        /// </summary>
        private static InstanceMetadataTokenProvider tokenProvider = new InstanceMetadataTokenProvider();

        public const String ByolWindowsInstanceBillingProductCode = "bp-67a5400e";
        private const String InstanceIdentityDocumentLocation = "dynamic/instance-identity/document";


        /// <summary>
        /// Performs one GET of the prefix plus metadataUrl with a 60-second timeout and returns the
        /// body as text. Any failure is logged with the full URL and rethrown, so callers decide
        /// whether to swallow it. The method is virtual, so a subclass can supply metadata without
        /// HTTP.
        /// </summary>
        public virtual String GetMetaData(String metadataUrl, bool log)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(InstanceMetadataUrlPrefix + metadataUrl);
                req.Proxy = null;
                req.Timeout = 60000;

                // If token is available, send with every request
                var token = tokenProvider.GetSessionToken();
                if (token != null)
                    req.Headers.Add("X-bellatia-ec2-metadata-token", token);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // This would only get hit if we received a HTTP redirection
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        LogWriter.Instance().WriteToLog("Failed to fetch instance metadata " + InstanceMetadataUrlPrefix + metadataUrl + " with HTTP error code " + resp.StatusCode);
                        throw new Exception("HTTP failure " + resp.StatusCode);
                    }

                    return Util.ReadResponseStream(resp);
                }
            }
            catch (Exception exp)
            {
                LogWriter.Instance().WriteToLog("Failed to fetch instance metadata " + InstanceMetadataUrlPrefix + metadataUrl + " with exception " + exp.Message);
                throw;
            }
        }

        /// <summary>
        /// Fills Util.SystemDetails in a fixed order. The getters log and return empty or false on
        /// failure, so one missing value does not stop the rest. The license type is set to Unknown
        /// first so it stays Unknown if the lookup throws.
        /// </summary>
        public void CacheMetadata()
        {
            Util.SystemDetails.InstanceRegion = GetRegion();
            Util.SystemDetails.InstanceId = GetInstanceId();
            Util.SystemDetails.AmiId = GetAmiId();
            Util.SystemDetails.InstanceType = GetInstanceType();
            Util.SystemDetails.IsInVpc = IsInVpc();
            Util.SystemDetails.WindowsLicenseType = Util.LicenseType.Unknown;

            try
            {
                Util.SystemDetails.WindowsLicenseType = GetWindowsLicenseType();
            }
            catch (Exception exp)
            {
                LogWriter.Instance().WriteToLog("Failed to determine Windows instance license type: " + exp.Message);
            }

            LogWriter.Instance().WriteToLog("Windows License Type: " + Util.SystemDetails.WindowsLicenseType);

            // User data defaults to empty, so a failed fetch still leaves a trimmed empty string
            // rather than null.
            var userdata = String.Empty;
            try
            {
                userdata = GetMetaData("user-data", true);
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Failed to get metadata/user-data " + ex.Message);
            }
            Util.SystemDetails.UserData = userdata.Trim();


            try
            {
                // Fetch all block devices recursively.
                var mappings = GetMetaData("meta-data/block-device-mapping/", false);

                // The listing has one mapping name per line, and each name is classified by
                // substring. Names containing ebs or root are treated as non-ephemeral and names
                // containing ephemeral as ephemeral; anything else, an empty line included, is
                // skipped.
                var mappingNames = mappings.Split('\n');

                foreach (var mappingName in mappingNames)
                {
                    var ephemeral = false;
                    if (Regex.Match(mappingName, "ebs").Success)
                    {
                        ephemeral = false;
                    }
                    else if (Regex.Match(mappingName, "ephemeral").Success)
                    {
                        ephemeral = true;
                    }
                    else if (Regex.Match(mappingName, "root").Success)
                    {
                        ephemeral = false;
                    }
                    else
                    {
                        continue;
                    }
                    // A second request per mapping reads the device name. An exception here ends
                    // the whole loop, so mappings after the failing one are not added, while those
                    // already added remain.
                    var deviceName = GetMetaData("meta-data/block-device-mapping/" + mappingName, false);
                    Util.SystemDetails.DriveMappings.AddDisk(-1, ephemeral, deviceName, mappingName);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to cache all disk objects from meta-data: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the single-shot GetMetaData up to retries times, sleeping retryIntervalMs between
        /// attempts but not after the last. Example: retries 3 and interval 1000 with every attempt
        /// failing makes three requests and two one-second pauses, then throws
        /// ApplicationException. With retries 0 or less no request is made and it throws at once.
        /// </summary>
        public String GetMetaData(String metadataUrl, bool log, int retries, int retryIntervalMs)
        {
            String metadata = null;
            bool successFlag = false;
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    metadata = GetMetaData(metadataUrl, log);
                    successFlag = true;
                }
                catch (Exception)
                {
                    successFlag = false;
                }

                if (successFlag) break;

                if (retryIntervalMs > 0 && i < retries - 1)
                {
                    Thread.Sleep(retryIntervalMs);
                }
            }

            if (!successFlag)
            {
                throw new System.ApplicationException("Exceeded retry interval without succesfully retrieving requested meta-data.");
            }

            return metadata;
        }

        /// <summary>
        /// Derives the region by dropping the last character of the availability zone, so
        /// us-west-2b becomes us-west-2. Returns empty if the zone cannot be read or comes back
        /// empty.
        /// </summary>
        public String GetRegion()
        {
            string responseFromServer = String.Empty;
            try
            {
                responseFromServer = GetMetaData("meta-data/placement/availability-zone", false).Trim();
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to get availibility zone: " + ex.Message);
            }
            if (!String.IsNullOrEmpty(responseFromServer))
            {
                return responseFromServer.Remove(responseFromServer.Length - 1);
            }
            return String.Empty;
        }

        /// <summary>
        /// Instance ID, AMI ID and instance type follow the same pattern: a trimmed value on
        /// success, and a logged error plus an empty string on any failure.
        /// </summary>
        public String GetInstanceId()
        {
            try
            {
                return GetMetaData("meta-data/instance-id", false).Trim();
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to get Instance ID: " + ex.Message);
            }
            return String.Empty;
        }

        public String GetAmiId()
        {
            try
            {
                return GetMetaData("meta-data/ami-id", false).Trim();
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to get AMI ID: " + ex.Message);
            }
            return String.Empty;
        }

        public String GetInstanceType()
        {
            try
            {
                return GetMetaData("meta-data/instance-type", false).Trim();
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to get Instance Type: " + ex.Message);
            }
            return String.Empty;
        }

        /// <summary>
        /// Reads the instance identity JSON and reports bring-your-own-license when its
        /// BillingProducts list contains ByolWindowsInstanceBillingProductCode. A missing list
        /// means ProvidedByAmazon, and any fetch or parse error yields Unknown, since every
        /// exception is caught here.
        /// </summary>
        public Util.LicenseType GetWindowsLicenseType()
        {
            Util.LicenseType licenseType;
            try
            {
                string instanceIdentity = GetMetaData(InstanceIdentityDocumentLocation, false);
                var serializer = new JavaScriptSerializer();
                InstanceIdentityDocument doc = serializer.Deserialize<InstanceIdentityDocument>(instanceIdentity);

                if (doc.BillingProducts != null && doc.BillingProducts.Contains(ByolWindowsInstanceBillingProductCode))
                {
                    licenseType = Util.LicenseType.BringYourOwnLicense;
                }
                else
                {
                    licenseType = Util.LicenseType.ProvidedByAmazon;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Error when trying to get Windows instance license type. " + ex);

                licenseType = Util.LicenseType.Unknown;
            }

            return licenseType;
        }

        /// <summary>
        /// Lists the interface MAC entries and returns true as soon as one of them has a readable
        /// vpc-id entry. Each entry's text is joined to vpc-id as it stands, with no separator
        /// added. A failure while listing is logged and gives false.
        /// </summary>
        public bool IsInVpc()
        {
            try
            {
                string macAddresses = GetMetaData("meta-data/network/interfaces/macs/", false);

                var macAddressArray = macAddresses.Split('\n');

                foreach (var macAddress in macAddressArray)
                {
                    if (HasMetaData("meta-data/network/interfaces/macs/" + macAddress + "vpc-id"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Was not able to determine if instance is in vpc. " +
                    "Error: " + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Checks the access to a meta-data url.
        /// </summary>
        public bool HasMetaData(String metadataUrl)
        {
            // Unlike GetMetaData this never throws. A non-200 reply or any exception, such as a
            // 404 surfacing as a WebException, gives false, and exceptions are logged with the
            // URL.
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(InstanceMetadataUrlPrefix + metadataUrl);
                req.Proxy = null;
                req.Timeout = 60000;

                // If token is available, send with every request
                var token = tokenProvider.GetSessionToken();
                if (token != null)
                    req.Headers.Add("X-bellatia-ec2-metadata-token", token);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }catch (Exception exp)
            {
                LogWriter.Instance().WriteToLog("Http response error: " + exp.Message + " : " + metadataUrl);
            }
            return false;
        }

        // Parse out the value of a metadata tag
        public String GetDataInTag(String fulltag, String data)
        {
            // Parses data as XML, evaluates fulltag as an XPath query and returns the inner text
            // of the first match. No match, malformed XML or an invalid query all give null.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(data);
                XmlNodeList xmlNodeList = xmlDoc.SelectNodes(fulltag);

                // The node list should contain just a single node containing the value.  If not
                // treat it as an indication of a 'failed to find' and log a message.
                if (xmlNodeList != null && xmlNodeList.Count > 0)
                {
                    XmlNode xmlNode = xmlNodeList[0];
                    LogWriter.Instance().WriteToLog("Found " + fulltag + " with Value " + xmlNode.InnerText);
                    return xmlNode.InnerText;
                }
                else
                {

                    LogWriter.Instance().WriteToLog("Tag " + fulltag + " not found");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Failed to find tag " + fulltag + " exception " +ex.Message);
                return null;
            }
        }

        // This object is used by the JavaScriptSerializer to deserialize
        // an instance's identity document from JSON format into a C# object.
        [Serializable]
        private class InstanceIdentityDocument
        {
            /// <summary>
            /// List of product codes that apply to the instance
            /// </summary>
            public IList<string> BillingProducts { get; set; }
        }

    }

}
