/*
 * Keeps one shared, lazily created view of this machine's tool license, read from and written
 * through ToolLicensingLibrary, plus a reachability flag for the license server.
 * InitializeLicenseModel loads the stored activations, may hand expired ones back to the server,
 * and copies the usable one with the latest expiration into the license id, expiration date and
 * licensed flag; the text and flag properties then only read those fields. PingLicenseSever must
 * run before loading or renewing for the server-alive flag to be true, since that flag gates both
 * the return of expired licenses and RenewLicense. Constructor, ping and load failures are logged
 * or raised through SendEvent rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using AsyncLogging;
using Torlalor.ToolLicensing.Tll;
using Options;
using TestConfigLoader;

namespace CalleVia.DataModel
{
    /// <summary>
    ///     License Model
    /// </summary>
    public sealed class LicenseModel : IDisposable
    {
        /// <summary>
        /// Stored as the license id and returned by LicenseId whenever no usable license was found;
        /// GUILicense compares against it to tell whether a license is present.
        /// </summary>
        public const string UNLICENSEDSTRING = "UNLICENSED";
        /// <summary>
        /// Shared instance created on first read of Instance and cleared by Dispose(true), so a
        /// later read builds a fresh model.
        /// </summary>
        private static volatile LicenseModel m_instance;
        /// <summary>
        /// Left null if creating the library throws, in which case every call through it throws.
        /// </summary>
        private readonly ToolLicensingLibrary m_toolLicensingLibrary;
        /// <summary>
        /// Set once expired licenses have been handed back, so later loads in this instance do not
        /// return them again.
        /// </summary>
        private bool m_bIsExpiredListDetected;
        /// <summary>
        /// Reset to false at the start of each load and set only when a usable license with a
        /// non-empty entitlement id is chosen.
        /// </summary>
        private bool m_bIsSoftwareLicensed;
        /// <summary>
        /// Invariant culture used to format the activation date passed to the server.
        /// </summary>
        private CultureInfo m_cInvariantCulture;
        /// <summary>
        /// Result of the last PingLicenseSever; false until the first ping.
        /// </summary>
        private bool m_isLicenseServerAlive;
        private string m_szLicenseId;
        /// <summary>
        /// Expiration of the chosen license, or the moment of loading when none is usable; default
        /// until the first load.
        /// </summary>
        private DateTime m_tExpirationDate;

        /// <summary>
        ///     Constructor
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LicenseModel()
        {
            // An empty id makes LicenseId report UNLICENSEDSTRING until a load runs.
            m_szLicenseId = "";
            m_cInvariantCulture = new CultureInfo("");
            try
            {
                m_toolLicensingLibrary = new ToolLicensingLibrary();
                // Points the library at the same configured server location that PingLicenseSever
                // probes.
                m_toolLicensingLibrary.SetOpsServer(ConfigLoader.GetInstance().GetLicenseServerLocation());
            }
            catch (Exception oEx)
            {
                // Errors are only logged, so Instance still returns a model whose library may be
                // missing or unconfigured.
                AsyncLogger.GetInstance().Log("License Server Constructor Error.", OptionState.Error, oEx);
            }
        }

        /// <summary>
        ///     Return the expired licenses to the license server.
        /// </summary>
        /// <param name="expiredLicenses"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExpiredLicenseEvent(List<string> expiredLicenses)
        {
            // Each id is handed back to the license server in list order; an exception stops the
            // remaining returns and propagates to the handler in GetAllLicenses.
            foreach (var oneItem in expiredLicenses)
            {
                m_toolLicensingLibrary.ReturnByServer(oneItem);
            }
        }

        /// <summary>
        ///     Destructor
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~LicenseModel()
        {
            // Passing false skips the managed cleanup branch, so finalization changes no state.
            Dispose(false);
        }

        #region IDispose inherited members

        /// <summary>
        ///     Dispose implementation from IDispose interface
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Dispose method
        /// </summary>
        /// <param name="explicitDisposing"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool explicitDisposing)
        {
            // Only explicit disposal clears the shared instance, so the next Instance read
            // constructs a new model and library.
            if (explicitDisposing)
            {
                // Clean managed resources
                m_instance = null;
            }
        }

        #endregion IDispose inherited members
        #region Public Methods

        /// <summary>
        ///     Read all the licenses stored on this machine
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeLicenseModel()
        {
            Trace.WriteLine("InitializeLicenseModel()");

            // Reloads from the library on every call; the other path into GetAllLicenses is a
            // successful activation.
            GetAllLicenses();
        }

        public bool IsLicenseServerAlive
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return m_isLicenseServerAlive; }
        }

        public string CheckForNearExpirationDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var result = string.Empty;

                // Days is truncated toward zero: with the expiration at 14:00 nine days out, the
                // difference from today's midnight is about 9.58 days and Days is 9.
                var time = m_tExpirationDate - DateTime.Today;

                // A notice is produced only at exactly 30, 25 or 20 days left or at 15 days or
                // fewer; for 22 days the empty string is returned.
                if (time.Days != 30 && time.Days != 25 && time.Days != 20 &&
                    time.Days > 15)
                    return result;

                // Positive days fill the '*' placeholder of the translated message, so 9 days
                // gives '9'; zero or negative days use the second message, which includes the
                // unlicensed case checked on the same day as the load, since the stored date is
                // then the load time.
                result = time.Days > 0
                    ? ConfigLoader.GetInstance().TranslateMessage("QUERY_LICENSE_NEAR_EXPIRED")
                    .Replace("*", time.Days.ToString(CultureInfo.InvariantCulture))
                    : ConfigLoader.GetInstance().TranslateMessage("QUERY_LICENSE_NEAR_EXPIRED2");


                return result;
            }
        }

        /// <summary>
        ///     Ping License Server - set the m_IsLicenseServerAlive flag
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PingLicenseSever()
        {
            Trace.WriteLine("Start LicenseModel PingLicenseSever");

            // The flag ends true only when the HEAD request returns 200 OK; any exception sets it
            // false.
            m_isLicenseServerAlive = true;
            try
            {
                // HEAD asks the configured server location for status and headers only, going
                // through the system proxy with the current user's credentials.
                var request = WebRequest.Create(new Uri(ConfigLoader.GetInstance().GetLicenseServerLocation()));
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                request.Method = "HEAD";

                // Disposing the response closes it; error statuses surface as WebException from
                // GetResponse and land in the catch.
                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    m_isLicenseServerAlive = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // The failure goes to SendEvent subscribers as a debug message carrying the
                // exception, and is dropped when there are none.
                if (SendEvent != null)
                {
                    var EventArgs = new EventArgs(EventDefinition.DebugMessage);
                    EventArgs.EventDescription = "[ERROR] Calling Ping Licence Okay, address is valid and server is running";
                    EventArgs.ObjectPara = ex;
                    EventArgs.Source = OptionState.LicenseTab;
                    SendEvent(this, EventArgs);
                }

                m_isLicenseServerAlive = false;
            }
        }

        /// <summary>
        /// Retrieve License Information from License Server - IL2/Embedded License
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetAllLicenses()
        {
            Trace.WriteLine("Start LicenseModel GetAllLicenses");

            try
            {
                // Cleared first so any failure below leaves the software reported as unlicensed.
                m_bIsSoftwareLicensed = false;
                // expiredLicenseIds holds every fulfillment id the library returns for this tool
                // type and version argument, not only expired ones; the loop sorts them.
                var expiredLicenseIds = m_toolLicensingLibrary.GetFulfillmentIds2(
                    ToolTypes.SELVENIX, "11.0-1");
                var eliminateExpired = new List<string>();
                var realSoftwareLic = new List<ActivationInfo>();

                if (expiredLicenseIds.Count > 0)
                {
                    // Each activation goes to exactly one bucket: past its expiration, to be
                    // returned; enabled with TrustFlag 7, usable; otherwise only traced.
                    for (var i = 0; i <= expiredLicenseIds.Count - 1; i++)
                    {
                        var oneActivation = m_toolLicensingLibrary.GetDataByFulfillmentId2(expiredLicenseIds[i]);

                        // The expiration value is turned into a string and parsed with the current
                        // culture before it is compared with the local time.
                        if (DateTime.Now > DateTime.Parse(oneActivation.ExpirationDate.ToString()))
                            eliminateExpired.Add(expiredLicenseIds[i]);
                        else if (oneActivation.IsDisabled == false && oneActivation.TrustFlag == 7)
                            realSoftwareLic.Add(oneActivation);
                        else
                            Trace.WriteLine("Disabled License" + expiredLicenseIds[i]);
                    }
                }
                else
                {
                    // No ids means unlicensed; realSoftwareLic stays empty, so the final else
                    // branch sets the same values again.
                    Trace.WriteLine("db: no existing licenses");
                    m_szLicenseId = UNLICENSEDSTRING;
                    m_tExpirationDate = DateTime.Now;
                }

                // Expired licenses are returned only when the last ping succeeded and no earlier
                // load in this instance returned any; if the server was down, a later load after a
                // successful ping tries again.
                if (eliminateExpired.Count > 0 && IsLicenseServerAlive && m_bIsExpiredListDetected == false)
                {
                    //This will make sure the function is called only once
                    m_bIsExpiredListDetected = true;
                    Trace.WriteLine("db: entering eliminateExpired to return them");
                    // The delegate call runs ExpiredLicenseEvent synchronously on this thread.
                    var hExpired = new ExpiredLicensesCallback(ExpiredLicenseEvent);
                    hExpired(eliminateExpired);
                }

                // With one usable license, its values are taken only if it has an entitlement id;
                // otherwise the previous id and date stay and the licensed flag stays false.
                if (realSoftwareLic.Count == 1)
                {
                    var oneLicense = realSoftwareLic[0];
                    if (!string.IsNullOrEmpty(oneLicense.EntitlementId))
                    {
                        m_szLicenseId = oneLicense.EntitlementId;
                        m_tExpirationDate = DateTime.Parse(oneLicense.ExpirationDate.ToString());
                        m_bIsSoftwareLicensed = true;
                    }
                }
                else if (realSoftwareLic.Count > 1)
                {
                    // With several usable licenses, the one with the latest expiration is kept and
                    // the first listed wins ties; for licenses ending in 10, 40 and 25 days, the
                    // 40-day one is chosen.
                    var oneLicense = realSoftwareLic[0];
                    for (var i = 1; i <= realSoftwareLic.Count - 1; i++)
                    {
                        var date1 = DateTime.Parse(realSoftwareLic[i].ExpirationDate.ToString());
                        var date2 = DateTime.Parse(oneLicense.ExpirationDate.ToString());

                        if (date1 > date2)
                            oneLicense = realSoftwareLic[i];
                    }

                    if (!string.IsNullOrEmpty(oneLicense.EntitlementId))
                    {
                        m_szLicenseId = oneLicense.EntitlementId;
                        m_tExpirationDate = DateTime.Parse(oneLicense.ExpirationDate.ToString());
                        m_bIsSoftwareLicensed = true;
                    }
                }
                else
                {
                    // Ids existed but none was usable, because all were expired, disabled or had
                    // another TrustFlag.
                    m_szLicenseId = UNLICENSEDSTRING;
                    m_tExpirationDate = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing library or an unparsable date, is reported to
                // subscribers; fields set before the failure keep their values.
                if (SendEvent != null)
                {
                    var EventArgs = new EventArgs(EventDefinition.DebugMessage);
                    EventArgs.EventDescription = "[ERROR] Generic licensing error";
                    EventArgs.ObjectPara = ex;
                    EventArgs.Source = OptionState.LicenseTab;
                    SendEvent(this, EventArgs);
                }
            }
        }

        public string LicenseId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var result = m_szLicenseId;
                // An empty id, as set by the constructor, reads as UNLICENSEDSTRING.
                if (string.IsNullOrEmpty(m_szLicenseId)) result = UNLICENSEDSTRING;
                return result;
            }
        }

        /// <summary>
        ///     Return the Expiration Date
        /// </summary>
        public string GlobalExpirationDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var currentDate = DateTime.Now;
                if (!string.IsNullOrEmpty(m_tExpirationDate.ToString()))
                    currentDate = m_tExpirationDate;
                // Formatted with the current culture's long date pattern; before any load this is
                // the default DateTime.
                return currentDate.ToString("D");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RenewLicense(string licenseId = "")
        {
            var bResult = false;
            // Without an id, or with a false alive flag from the last ping, nothing is sent and
            // false is returned, so callers ping first; a call with no argument always returns
            // false.
            if (!string.IsNullOrEmpty(licenseId) && m_isLicenseServerAlive)
            {
                bResult = ActivateLicense(licenseId);
                // ActivateLicense has already reloaded at this point, so the entered id replaces
                // whatever id the reload chose.
                if (bResult)
                    m_szLicenseId = licenseId;
            }

            return bResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ActivateLicense(string licenseId)
        {
            // The second argument is a date 365 days ahead, formatted with the invariant culture's
            // 'g' short date and time pattern.
            var bResult =
                m_toolLicensingLibrary.ActivateByServer(licenseId,
                    DateTime.Now.AddDays(1*365).ToString("g", m_cInvariantCulture));
            // A successful activation reloads all licenses so the expiration date and licensed
            // flag reflect the new state.
            if (bResult) GetAllLicenses();
            Trace.WriteLine("RenewLicence()");
            return bResult;
        }

        /// <summary>
        ///     Return the Last Error in Flex Net Server
        /// </summary>
        public string GetLastFlexNetError
        {
            // Reads the library's last error text, which is shown after a failed renewal.
            [MethodImpl(MethodImplOptions.NoInlining)] get { return m_toolLicensingLibrary.GetLastErrorString(); }
        }

        public bool IsSoftwareLicensed
        {                
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_bIsSoftwareLicensed; }
        }

        /// <summary>
        ///     Event Handler
        /// </summary>
        public event EventHandler SendEvent;

        /// <summary>
        /// Builds the model on first access; this is the only way to get an instance, since the
        /// constructor is private.
        /// </summary>
        public static LicenseModel Instance => m_instance ?? (m_instance = new LicenseModel());

        #endregion Public Methods

        #region Delegates

        /// <summary>
        /// Lets GetAllLicenses invoke ExpiredLicenseEvent through a delegate.
        /// </summary>
        private delegate void ExpiredLicensesCallback(List<string> expiredLicense);

        public delegate void EventHandler(object sender, EventArgs e);

        #endregion Delegates
    }
}
