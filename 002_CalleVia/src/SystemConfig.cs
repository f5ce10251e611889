/*
 * Holds the loaded configuration: a table from message key to display text, product records keyed
 * by product name, and a raw comma-separated license string from which the license server location
 * is read.
 */
using System.Collections.Generic;

namespace CalleVia
{
    public class SystemConfig
    {
        private Dictionary<string, string> messageLookup;

        private Dictionary<string, ProductIDInfo> productId;

        private string licenseInfoString;

        public Dictionary<string, string> MessageLookup
        {
            get
            {
                return messageLookup;
            }
            private set
            {
                messageLookup = value;
            }
        }

        public Dictionary<string, ProductIDInfo> ProductID
        {
            get
            {
                return productId;
            }
            private set
            {
                productId = value;
            }
        }

        public string LicenseInfoString
        {
            private get
            {
                return licenseInfoString;
            }
            set
            {
                licenseInfoString = value;
            }
        }

        public string LicenseServerLocation
        {
            get
            {
                try
                {
                    // Takes the fourth comma-separated field, so "a,b,c,d,e" gives "d"; fewer than
                    // four fields, or a license string never set (null), throws inside the try and
                    // yields an empty string.
                    return LicenseInfoString.Split(new char[] { ',' })[3];
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        public SystemConfig()
        {
            ProductID = new Dictionary<string, ProductIDInfo>();
            // The table starts with an empty key mapped to empty text, so a lookup of empty
            // element text succeeds instead of being logged as a missing key.
            MessageLookup = new Dictionary<string, string> { { "", "" } };
        }
    }
}
