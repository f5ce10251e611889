/*
 * Code-behind for the license tab: on construction it loads the shared LicenseModel, shows its id
 * and expiration date, and forwards model events through its own SendEvent. The upgrade button
 * starts a BackgroundWorker whose work marshals back to the UI thread to show the renewal dialog,
 * ping the server, renew and refresh the text boxes. User messages are not shown here; they are
 * raised as ShowMessageBox events for whoever subscribes to SendEvent. The remaining members are
 * thin pass-throughs to LicenseModel.Instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AsyncLogging;
using CalleVia.DataModel;
using Options;
using TestConfigLoader;

namespace CalleVia.GUILayer
{
    /// <summary>
    ///     GUILicense.xaml
    /// </summary>
    public partial class GUILicense : UserControl
    {
        #region Public Methods

        public GUILicense()
        {
            try
            {
                InitializeComponent();

                // Loading here fills the model before the text boxes read it; every construction
                // reloads from the library.
                LicenseModel.Instance.InitializeLicenseModel();

                LicenseIdTextBox.Text = LicenseModel.Instance.LicenseId;
                GlobalExpirationTextBox.Text = LicenseModel.Instance.GlobalExpirationDate;

                // Subscribed after loading, so this control does not forward errors raised during
                // that first load; each constructed control adds its own handler to the shared
                // model.
                LicenseModel.Instance.SendEvent += ThreadToSendMessageBoxGUI;
            }
            catch (Exception oEx)
            {
                // Failures are logged and can leave the control partly filled.
                AsyncLogger.GetInstance().Log("GUILicense Constructor Error.",
                    OptionState.Error, oEx);
            }
        }

        #endregion Public Methods

        #region Event Handlers

        /// <summary>
        ///     Upgrade Button Click Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeLicense(object sender, RoutedEventArgs e)
        {
            using (var licenseRenewalWorker = new BackgroundWorker())
            {
                var testValue = string.Empty;

                var pandingTask = true;
                // Only the upgrade button schedules work; any other sender starts nothing.
                if (sender == upgradeButton)
                    licenseRenewalWorker.DoWork += TriggerLicRenewalRequestWindow;
                else
                    pandingTask = false;

                if (pandingTask)
                {
                    licenseRenewalWorker.RunWorkerCompleted += WorkerRunWorkerCompleted;
                    // DoWork runs on a pool thread, but its handler immediately invokes back onto
                    // the UI thread, so the dialog opens on the UI thread.
                    licenseRenewalWorker.RunWorkerAsync(testValue);
                }
            }
        }

        private void WorkerRunWorkerCompleted(object oSender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.Invoke(new Action(() => { }));
        }

        /// <summary>
        ///     Renew Licence Window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TriggerLicRenewalRequestWindow(object sender, DoWorkEventArgs e)
        {
            // Invoke blocks the worker thread until the dialog and the whole renewal sequence
            // finish on the UI thread.
            Dispatcher.Invoke(new Action(() =>
            {
                var renewLicence = new GUILicenseRenewWindow();
                renewLicence.SetCurrentLicenseID = LicenseModel.Instance.LicenseId;
                renewLicence.ShowDialog();
                // A blank or whitespace-only entry ends here without contacting the server.
                if (string.IsNullOrEmpty(renewLicence.GetNewLicenseID.Trim()))
                    return;

                // Pinging first refreshes the alive flag that RenewLicense requires.
                PingLicenseSever();
                if (LicenseModel.Instance.IsLicenseServerAlive)
                {
                    // The trimmed id is activated; on success, the boxes show the new id and the
                    // date from the reload.
                    if (LicenseModel.Instance.RenewLicense(renewLicence.GetNewLicenseID.Trim()))
                    {
                        ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("UPGRADE_LICENSE_UPGRADE_MESSAGE"));

                        LicenseIdTextBox.Text = LicenseModel.Instance.LicenseId;
                        GlobalExpirationTextBox.Text = LicenseModel.Instance.GlobalExpirationDate;
                    }
                    else
                    {
                        // The failure text is the translated message followed directly by the
                        // library's last error string.
                        ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("UPGRADE_LICENSE_UPGRADE_ERROR_MESSAGE") +
                                       LicenseModel.Instance.GetLastFlexNetError);
                    }
                }
                else
                {
                    ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("UPGRADE_LICENSE_NO_SERVER_SMARTAGENT_MESSAGE"));
                }
            }));
        }

        private void ShowMessageBox(string szMessage, string szMessage2 = "")
        {
            // Raising requires at least one subscriber to SendEvent; szMessage2 travels in
            // StringPara.
            var eventArgs = new EventArgs(EventDefinition.ShowMessageBox);
            eventArgs.EventDescription = szMessage;
            eventArgs.StringPara = szMessage2;
            SendEvent(this, eventArgs);
        }

        private void ThreadToSendMessageBoxGUI(object sender, EventArgs e)
        {
            // Model events are re-raised with this control as the sender, and dropped when nobody
            // listens.
            if (SendEvent != null)
                SendEvent(this, e);
        }

        #endregion Event Handlers

        #region Public Members

        /// <summary>
        ///     Event Handler
        /// </summary>
        public event EventHandler SendEvent;

        public bool RenewLicense()
        {
            // Passes no id, so the model returns false without activating anything.
            return LicenseModel.Instance.RenewLicense();
        }

        /// <summary>
        ///     Check for Software Licensing
        /// </summary>
        public bool IsSoftwareLicensed => LicenseModel.Instance.IsSoftwareLicensed;

        public string CheckForNearExpirationDate => LicenseModel.Instance.CheckForNearExpirationDate;

        public string LicenseId => LicenseModel.Instance.LicenseId;

        /// <summary>
        ///     Ping License Server - set the m_IsLicenseServerAlive flag
        /// </summary>
        public void PingLicenseSever()
        {
            LicenseModel.Instance.PingLicenseSever();
        }

        /// <summary>
        ///     Return the Expiration Date
        /// </summary>
        public string GlobalExpirationDate => LicenseModel.Instance.GlobalExpirationDate;

        /// <summary>
        ///     Return the Last Error in Flex Net Server
        /// </summary>
        public string GetLastFlexNetError => LicenseModel.Instance.GetLastFlexNetError;

        public bool IsLicenseServerAlive => LicenseModel.Instance.IsLicenseServerAlive;

        /// <summary>
        /// True once LicenseId is anything but UNLICENSEDSTRING, compared ordinally; an empty
        /// stored id also counts as unlicensed because LicenseId maps it to that string.
        /// </summary>
        public bool PreviouslyLicense => string.CompareOrdinal(LicenseModel.UNLICENSEDSTRING, LicenseModel.Instance.LicenseId) != 0;


            #endregion Public Members
        #region Delegates

        public delegate void EventHandler(object sender, EventArgs e);

        #endregion Delegates
    }
}
