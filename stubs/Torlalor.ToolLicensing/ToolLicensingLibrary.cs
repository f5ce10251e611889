// Stand-in for the outside licensing client library (Torlalor.ToolLicensing.Tll), which talks to a
// licence server. It is not rebuilt here: this stand-in holds no licence and grants none. Every
// activation or return is refused, and GetLastErrorString tells that the server refused it.
using System;
using System.Collections.Generic;

namespace Torlalor.ToolLicensing.Tll
{
    public enum ToolTypes
    {
        SELVENIX
    }

    /// <summary>
    /// One activation stored on the machine. The stand-in stores none.
    /// </summary>
    public class ActivationInfo
    {
        public DateTime ExpirationDate { get; set; }

        public bool IsDisabled { get; set; }

        public int TrustFlag { get; set; }

        public string EntitlementId { get; set; }
    }

    public class ToolLicensingLibrary
    {
        private string opsServer = string.Empty;

        private string lastError = string.Empty;

        public void SetOpsServer(string server)
        {
            opsServer = server;
        }

        /// <summary>
        /// No licence is stored on this machine, so the list is always empty.
        /// </summary>
        public List<string> GetFulfillmentIds2(ToolTypes tool, string version)
        {
            return new List<string>();
        }

        public ActivationInfo GetDataByFulfillmentId2(string fulfillmentId)
        {
            throw new KeyNotFoundException("No fulfillment " + fulfillmentId + " is stored on this machine.");
        }

        public bool ActivateByServer(string entitlementId, string expirationDate)
        {
            lastError = "The licence server " + opsServer + " refused the activation of " + entitlementId + ".";
            return false;
        }

        public bool ReturnByServer(string fulfillmentId)
        {
            lastError = "The licence server " + opsServer + " refused the return of " + fulfillmentId + ".";
            return false;
        }

        public string GetLastErrorString()
        {
            return lastError;
        }
    }
}
