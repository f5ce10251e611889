/*
 * Dialog window that shows the current license ID and collects a new one: the caller sets
 * SetCurrentLicenseID, shows the window, and reads GetNewLicenseID once the button has set
 * DialogResult to true.
 */
namespace CalleVia.GUILayer
{
    using System.Windows;
    using AsyncLogging;
    using Options;

    public partial class GUILicenseRenewWindow : Window
    {

        public GUILicenseRenewWindow()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (System.Exception e)
            {
				// The failure is logged and swallowed, so construction still completes.
				AsyncLogger.GetInstance().Log("GUILicenseRenewWindow", OptionState.None, e);
            }
        }

        /// <summary>
        /// Set CurrentLicenseID 
        /// </summary>
        public string SetCurrentLicenseID
        {
            set { this.CurrentLicenseIdTextBox.Text = value; }
        }

        /// <summary>
        /// Get NewLicenseID 
        /// </summary>
        public string GetNewLicenseID
        {
            get { return this.NewLicenseIdTextBox.Text; }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true; it only
            // works when the window was opened with ShowDialog.
            this.DialogResult = true;
        }

    }
}
