/*
 * Runs the main diagnostic window. Construction loads the test configuration, builds one tab per
 * configured test between the fixed first and last tabs, lists installed devices and starts fault
 * polling. The connect button toggles the data link through a chain of thread pool, dispatcher and
 * BackgroundWorker. That worker opens the link, matches the product to a config file, and then
 * either finishes the connection or tears it down on the UI thread. Events from the data link, the
 * license control and each test tab go through EventMonitor, which re-posts itself onto the UI
 * thread before acting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Reflection;
using CalleVia.DataModel;
using CalleVia.DataLinkAccess;
using CalleVia.GUILayer;
using TestConfigLoader;
using AsyncLogging;
using Options;

using System.IO;

namespace CalleVia
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region declaration
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name, which must match the property name exactly
        /// for the bindings on OverlayCanvas and gpConnectionControl to refresh; with no
        /// subscribers it does nothing.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        private bool myConnectionState = false;
        /// <summary>
        /// True while a data link is open and matched to a config file. The worker thread sets it
        /// as well as the UI, and the setter raises a change notification even when the value is
        /// unchanged.
        /// </summary>
        public bool IsConnected
        {
            get { return myConnectionState; }
            set { myConnectionState = value; NotifyPropertyChanged("IsConnected"); }
        }

        private bool myShowOverlay = false;
        /// <summary>
        /// Drives the overlay bound through OverlayCanvas.DataContext; Connect sets it true before
        /// starting work and the worker's completion handler sets it false.
        /// </summary>
        public bool ShowOverlay
        {
            get { return myShowOverlay; }
            set { myShowOverlay = value; NotifyPropertyChanged("ShowOverlay"); }
        }

        private string myOverlayText;
        public string OverlayText
        {
            get { return myOverlayText; }
            set { myOverlayText = value; NotifyPropertyChanged("OverlayText"); }
        }

        /// <summary>
        /// Rebuilt from the executing assembly's version on every read, with no change
        /// notification; the constructor reads it once for the window title.
        /// </summary>
        public string TitleBarText
        {
            get { return "SELVENIX " + Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Static, so it is shared across all windows. The constructor assigns it from this
        /// window's control, and the connect, disconnect and closing paths use it for fault
        /// clearing and polling.
        /// </summary>
        private static GUIFaultCodeTable sGUIFaultCodeTable = null;
        #endregion

        #region initialzation
        /// <summary>
        /// Uses two independent try blocks, so a failure while loading config or building the UI is
        /// only logged and device enumeration is still attempted. Fault polling starts after both
        /// blocks regardless of their outcome.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // A failed load only shows a message; construction carries on with whatever
                // configuration the loader holds.
                if (!ConfigLoader.GetInstance().LoadConfiguration())
                {
                    ShowMessageBox("mavfnsdrtyiu.dpr");
                }

                InitializeComponent();

                sGUIFaultCodeTable = this.GUIFaultCodeTable;

                // Both subscriptions route into EventMonitor, which handles calls from any thread.
                DataLinkAccess.DataLinkAccess.Instance.SendEvent += this.OnDiagnosticTestEvent;
                this.ucLicense.SendEvent += this.OnDiagnosticTestEvent;

                InitializeTabItem();

                this.OverlayCanvas.DataContext = this;
                ShowOverlay = false;
                OverlayText = ConfigLoader.GetInstance().TranslateMessage("w983gtrdfg");

                FloatingPointReset.Action();

                this.gpConnectionControl.DataContext = this;

                // The monitor table starts visible only when the first test model has at least one
                // monitor parameter; with no test models its visibility is left as declared.
                if (ConfigLoader.GetInstance().GetTestModels().Count > 0)
                {
                    this.GUIParameterMonitorTable.Visibility = ConfigLoader.GetInstance().GetTestModels()[0].MonitorParaList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                // A licensed install opens on the last tab; an unlicensed one opens on the first
                // tab.
                this.tabControl1.SelectedIndex = this.ucLicense.IsSoftwareLicensed ? this.tabControl1.Items.Count - 1 : 0;
            }
            catch (Exception ex)
            {
                Debug(ex.Message, OptionState.GUILayer, ex);
            }

            try
            {
                DataLinkAccess.DataLinkAccess.Instance.GetDeviceList();
                FloatingPointReset.Action();

                // With no devices the combo box stays empty and its SelectedIndex keeps its
                // default, which Connect later passes to the worker as the device index.
                if (DataLinkAccess.DataLinkAccess.Instance.InstalledDevicesList.Count != 0)
                {
                    this.cbDeviceList.ItemsSource = DataLinkAccess.DataLinkAccess.Instance.InstalledDevicesList;
                    this.cbDeviceList.SelectedIndex = 0;
                }

                string warningString = this.ucLicense.CheckForNearExpirationDate;

                // The near-expiry warning is shown only when it is non-empty and the license
                // control reports a previous license.
                if (!String.IsNullOrEmpty(warningString) && this.ucLicense.PreviouslyLicense == true)
                {
                    ShowMessageBox(warningString);
                }
            }
            catch (Exception ex)
            {
                Debug(ex.Message, OptionState.GUILayer, ex);
            }

            // A false return is only logged; the window still opens.
            if (!sGUIFaultCodeTable.StartFaultPollingThread())
            {
                AddMessageToSystemLog("nakjlkwf");
            }

            this.Title = TitleBarText;
        }

        private void InitializeTabItem()
        {
            // Each tab is inserted just before the current last item, so the last tab stays last
            // and test tabs keep configuration order. For example, with tabs [first, last] and
            // tests A and B, the result is [first, A, B, last].
            foreach (SELVENIXTestModel item in ConfigLoader.GetInstance().GetTestModels())
            {
                TabItem currentTabItem = new TabItem();
                currentTabItem.Header = item.TestName;
                // The tab Name is set to the test ID so that Window_Closing can find the tab for
                // each test model later.
                currentTabItem.Name = item.TestID;
                currentTabItem.HeaderTemplate = tabControl1.FindResource("HeaderTemplateStyle") as DataTemplate;
                currentTabItem.Content = new GUIDiagnosticTest();


                GUIDiagnosticTest guiTest = currentTabItem.Content as GUIDiagnosticTest;

                if (guiTest != null)
                {
                    guiTest.SetTestModel = item;
                    guiTest.SendEvent += this.OnDiagnosticTestEvent;

                    // IsEnabled follows the model's TestSupported, so a tab greys out whenever
                    // TestSupportProduct changes that flag after a connect or disconnect.
                    Binding isEnableBinding = new Binding("TestSupported");
                    isEnableBinding.Source = item;
                    BindingOperations.SetBinding(currentTabItem, TabItem.IsEnabledProperty, isEnableBinding);
                }
            
                tabControl1.Items.Insert(tabControl1.Items.Count - 1, currentTabItem);
            }
        }

        private void OnDiagnosticTestEvent(object sender, CalleVia.EventArgs e)
        {
            EventMonitor(e);
        }

        /// <summary>
        /// Takes object so that it can double as a WaitCallback. Off the UI thread it re-posts
        /// itself through the dispatcher with the same argument and returns at once; on the UI
        /// thread it casts the argument and dispatches on the event type. Any exception is logged
        /// and shown in a message box.
        /// </summary>
        private void EventMonitor(object e)
        {
            try
            {
                if (this.CheckAccess())
                {
                    CalleVia.EventArgs eventArgs = (CalleVia.EventArgs)e;

                    switch (eventArgs.EventType)
                    {
                        case EventDefinition.ExceptionMessage:
                            AddMessageToSystemLog(eventArgs.Source.ToString() + ": " + eventArgs.StringPara);
                            break;
                        case EventDefinition.OperationMessage:
                            AddMessageToSystemLog(eventArgs.StringPara);
                            break;
                        case EventDefinition.StartParameterMonitoring:
                            StartParameterMonitoring(eventArgs.ObjectPara as ObservableCollection<ECMTestStep>);
                            break;
                        case EventDefinition.HideClose:
                            this.DisableCloseButton();
                            this.btnConnect.IsEnabled = false;
                            break;
                        case EventDefinition.ShowClose:
                            this.EnableCloseButton();
                            this.btnConnect.IsEnabled = true;
                            break;
                        case EventDefinition.DebugMessage:
                            Debug(eventArgs.EventDescription, (OptionState)eventArgs.Source, (Exception)eventArgs.ObjectPara);
                            break;
                        // Connect(null, null) with an open link runs the toggle, which takes the
                        // disconnect path. With no link open the event is ignored.
                        case EventDefinition.Disconnect:
                            if (this.IsConnected)
                                Connect(null, null);
                            break;
                        case EventDefinition.ShowMessageBox:
                            ShowMessageBox(eventArgs.EventDescription, eventArgs.StringPara);
                            break;
                        case EventDefinition.PrintStatusLog:
                            PrintSystemLog();
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new WaitCallback(this.EventMonitor), e);
                }
            }
            catch (Exception ee)
            {
                Debug(ee.Message, OptionState.GUILayer, ee);
                ShowMessageBox(ee.Message);
            }
        }

        private void PrintSystemLog()
        {
            try
            {
                string fileName = ConfigLoader.BuildTimestampedRootPath();

                using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileName))
                {
                    file.Write(this.tbSystemLog.Text);
                }

                System.Diagnostics.Process.Start("notepad.exe", fileName);
            }
            catch (Exception e)
            {
                Debug(e.Message, OptionState.GUILayer, e);
            }
        }

        /// <summary>
        /// A null list makes this method throw, at the latest when Count is read, and
        /// EventMonitor's catch then logs it. An empty list hides the table.
        /// </summary>
        private void StartParameterMonitoring(ObservableCollection<ECMTestStep> parameterList)
        {
            this.GUIParameterMonitorTable.StartParaMonitor(parameterList);
            this.GUIParameterMonitorTable.Visibility = parameterList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Click handler for the connect button, also used for disconnect. An unlicensed install
        /// gets a message and is sent back to the first tab. Otherwise the overlay is shown, faults
        /// are cleared, and the selected device index is read now on the UI thread and boxed for
        /// the worker.
        /// </summary>
        private void Connect(object sender = null, RoutedEventArgs e = null)
        {
            if (!ucLicense.IsSoftwareLicensed)
            {
                ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("8s9e5ybw45g"));
                this.tabControl1.SelectedIndex = 0;
                return;
            }

            ShowOverlay = true;
            sGUIFaultCodeTable.ClearFaults();
            ThreadPool.QueueUserWorkItem(new WaitCallback(Connect), this.cbDeviceList.SelectedIndex);
        }

        /// <summary>
        /// Runs on a thread pool thread. It only posts the real work to the dispatcher, where a
        /// BackgroundWorker moves the blocking link calls back off the UI thread.
        /// </summary>
        private void Connect(object deviceIndex)
        {
            Action action = delegate()
            {
                var connectWorker = new BackgroundWorker();
                try
                {
                    connectWorker.DoWork += delegate
                    {
                        try
                        {
                            ConfigLoader.GetInstance().SetConfigFilePath("");

                            // Despite its name, true means the UI-thread teardown below runs. It
                            // stays true when a link is already open, so the call disconnects, and
                            // when the product or config match fails. It is set false only after a
                            // successful connect, or when the first link open fails and there is
                            // nothing to close.
                            bool connectSuccess = true;

                            string errorMessage = string.Empty;
                            string logMessage = string.Empty;

                            string matchedProductId = string.Empty;

                            // When a link is already open, this whole block is skipped, so the
                            // call acts as a disconnect.
                            if (!IsConnected)
                            {
                                if (DataLinkAccess.DataLinkAccess.Instance.ConnectDataLink((int)deviceIndex))
                                {
                                    //Step1: Read Part number and find a match .cbf file
                                    object productID = null;
                                    string productIdentification = string.Empty;

                                    if (DataLinkAccess.DataLinkAccess.Instance.ReadParameter("Product Identification", ECMParameterType.String, ref productID))
                                    {
                                        productIdentification = productID.ToString();

                                        // Picks the first configured ID that occurs anywhere in
                                        // the string that was read, using an ordinal comparison.
                                        // For example, "PX-200-B" checked against ["PX-300",
                                        // "PX-200"] matches "PX-200", which then replaces the full
                                        // identification.
                                        foreach (string productId in ConfigLoader.GetInstance().GetProductIds())
                                        {
                                            if (productIdentification.IndexOf(productId, StringComparison.Ordinal) != -1)
                                            {
                                                matchedProductId = productId;
                                                break;
                                            }
                                        }
                                    }

                                    //step2: find a matching cbf
                                    if (!String.IsNullOrEmpty(matchedProductId))
                                    {
                                        productIdentification = matchedProductId;

                                        string cbfName = string.Empty;

                                        object productKey = null;

                                        // The config file is chosen by matched product plus
                                        // product key. If the key read fails, cbfName stays empty
                                        // and the else branch reports it.
                                        if (DataLinkAccess.DataLinkAccess.Instance.ReadParameter("Product Key", ECMParameterType.Byte, ref productKey))
                                        {
                                            cbfName = ConfigLoader.GetInstance().GetConfigFileForPhase(productIdentification, Convert.ToInt32(productKey));
                                        }

                                        //Step3: start testing
                                        if (!String.IsNullOrEmpty(cbfName))
                                        {
                                            // The link is reopened only when the chosen file
                                            // differs from the one in use. The reconnect runs
                                            // synchronously on the UI thread with the combo's
                                            // current selection, and its result is judged by
                                            // IsConnected just below.
                                            if (String.CompareOrdinal(cbfName, DataLinkAccess.DataLinkAccess.Instance.CbfFileName) != 0)
                                            {
                                                DataLinkAccess.DataLinkAccess.Instance.DisconnectDataLink();
                                                Thread.Sleep(100);

                                                DataLinkAccess.DataLinkAccess.Instance.CbfFileName = cbfName;

                                                this.cbDeviceList.Dispatcher.Invoke(new Action(delegate
                                                {
                                                    DataLinkAccess.DataLinkAccess.Instance.ConnectDataLink(this.cbDeviceList.SelectedIndex);
                                                }));
                                            }

                                            if (!DataLinkAccess.DataLinkAccess.Instance.IsConnected)
                                            {
                                                // The reopen failed: the teardown below closes the
                                                // link and says that it could not be opened.
                                                errorMessage = ConfigLoader.GetInstance().TranslateMessage("jkli89u97puio");
                                            }
                                            else
                                            {
                                                IsConnected = true;
                                                ConfigLoader.GetInstance().SetConfigFilePath(productIdentification);

                                                this.tbProductID.Dispatcher.Invoke(new Action(delegate
                                                {
                                                    // Trim('\0') removes NUL padding from both ends of
                                                    // the marketing name before it is displayed.
                                                    this.tbProductID.Text = DataLinkAccess.DataLinkAccess.Instance.MarketingName.Trim('\0');
                                                }));

                                                //initial Fault Polling thread
                                                sGUIFaultCodeTable.StartFaultPollingThread();

                                                // tabControl1Selection reads and changes UI
                                                // elements, so it has to run through the tab
                                                // control's dispatcher.
                                                this.tabControl1.Dispatcher.Invoke(new Action(delegate
                                                {
                                                    this.tabControl1Selection();
                                                }));

                                                AddMessageToSystemLog(ConfigLoader.GetInstance().TranslateMessage("wei45ukfb"));

                                                // Marks success, so the teardown below is skipped.
                                                connectSuccess = false;
                                            }
                                        }
                                        else
                                        {
                                            logMessage = ConfigLoader.GetInstance().TranslateMessage("7j743ry437h");
                                            // If the key read failed, productKey is null and
                                            // concatenates as an empty string, so the message
                                            // begins with the newline.
                                            errorMessage = productKey + "\n" + ConfigLoader.GetInstance().TranslateMessage("9udhfg83r");
                                        }
                                    }
                                    else
                                    {
                                        logMessage = ConfigLoader.GetInstance().TranslateMessage("7j743ry437h");
                                        errorMessage = ConfigLoader.GetInstance().TranslateMessage("dsf34g834gh");
                                    }
                                }
                                else
                                {
                                    // The first open failed, so nothing needs closing. The message
                                    // is shown directly and the teardown is skipped.
                                    ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("jkli89u97puio"));
                                    connectSuccess = false;
                                }
                            }

                            if (connectSuccess)
                            {
                                // Invoke blocks the worker until this teardown has finished, so
                                // the support check after it runs with IsConnected already false.
                                this.tabControl1.Dispatcher.Invoke(new Action(delegate
                                {
                                    this.GUIParameterMonitorTable.StopParaMonitor();
                                    this.tbProductID.Text = "";
                                    // The disconnect result chooses which of two translated
                                    // messages is logged.
                                    AddMessageToSystemLog(DataLinkAccess.DataLinkAccess.Instance.DisconnectDataLink() ? ConfigLoader.GetInstance().TranslateMessage("4vgsvkn43cs") : ConfigLoader.GetInstance().TranslateMessage("fsdfdeghdf"));
                                    this.SetStatusOfTestTabs(ConfigLoader.GetInstance().TranslateMessage("tryvnfgf"));
                                    IsConnected = false;

                                    //clear fault code
                                    sGUIFaultCodeTable.ClearFaults();

                                    if (!String.IsNullOrEmpty(logMessage))
                                    {
                                        AddMessageToSystemLog(logMessage);
                                    }

                                    if (!String.IsNullOrEmpty(errorMessage))
                                    {
                                        ShowMessageBox(errorMessage);
                                    }

                                    if (this.tabControl1 != null)
                                    {
                                        this.tabControl1.SelectedIndex = 0;
                                    }
                                }));
                            }

                            // Runs after every connect, disconnect and failed match. The config
                            // path is empty unless the connect succeeded, because it was cleared
                            // at the start of this work. Each test tab's IsEnabled is bound to
                            // TestSupported, so the tabs follow whatever this call leaves there.
                            foreach (SELVENIXTestModel test in ConfigLoader.GetInstance().GetTestModels())
                            {
                                if (test != null)
                                    test.TestSupportProduct(ConfigLoader.GetInstance().GetConfigFilePath());
                            }
                        }
                        catch (Exception ex)
                        {
                            // This only closes the link and clears the flag; the UI-thread
                            // teardown above, which resets the product text, tab status and
                            // faults, does not run here.
                            DataLinkAccess.DataLinkAccess.Instance.DisconnectDataLink();
                            IsConnected = false;
                            Debug(ex.Message, OptionState.GUILayer, ex);
                            ShowMessageBox(ex.Message);
                        }
                    };

                    connectWorker.RunWorkerCompleted += delegate
                    {
                        // BackgroundWorker raises this on the thread that called RunWorkerAsync,
                        // here the UI thread, so the overlay is hidden after every outcome,
                        // including exceptions caught inside DoWork.
                        ShowOverlay = false;
                    };

                    connectWorker.RunWorkerAsync();
                }
                finally
                {
                    if (connectWorker != null)
                    {
                        connectWorker.Dispose();
                    }
                }
            };

            // Background priority is below rendering, so pending layout and render work, such as
            // the overlay just shown, is processed before the worker starts.
            this.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background, action);
        }

        /// <summary>
        /// Chooses which test tab's monitor list to start after a connect, then marks every test
        /// tab with the connected status text.
        /// </summary>
        private void tabControl1Selection()
        {
            int tabIndex = this.tabControl1.SelectedIndex;
            TabItem subTestItem = null;

            // The first and last tabs hold no test, so the first tab whose content is a diagnostic
            // test is used instead. On a test tab, that tab is used.
            if (tabIndex == 0 || tabIndex == this.tabControl1.Items.Count - 1)
            {
                subTestItem = this.tabControl1.Items.Cast<TabItem>().FirstOrDefault(item => item.Content is GUIDiagnosticTest);
            }
            else
            {
                TabItem currentTabItem = this.tabControl1.Items[tabIndex] as TabItem;

                if (currentTabItem != null && currentTabItem.Content is GUIDiagnosticTest)
                {
                    subTestItem = currentTabItem;
                }
            }

            if (subTestItem != null)
            {
                GUIDiagnosticTest guiTest = subTestItem.Content as GUIDiagnosticTest;
                if (guiTest != null)
                {
                    ObservableCollection<ECMTestStep> monitorList = guiTest.mDiagnosticTest.MonitorParaList;
                    // Monitoring starts only for a non-null, non-empty list; otherwise the table
                    // keeps its current state.
                    if (monitorList != null && monitorList.Count > 0)
                    {
                        StartParameterMonitoring(monitorList);
                    }
                }
            }

            SetStatusOfTestTabs(ConfigLoader.GetInstance().TranslateMessage("vgnmadsrf7"));
        }

        private void SetStatusOfTestTabs(string statusText)
        {
            // Non-test tabs are skipped by the content type check.
            foreach (var item in this.tabControl1.Items)
            {
                TabItem currentItem = item as TabItem;

                if (currentItem != null && currentItem.Content is GUIDiagnosticTest)
                {
                    GUIDiagnosticTest guitest = currentItem.Content as GUIDiagnosticTest;

                    if (guitest != null)
                    {
                        guitest.SetTestStatus(statusText, false);
                    }
                }
            }
        }

        private void AddMessageToSystemLog(string msg)
        {
            // Invoke runs synchronously, and directly when already on the UI thread, so callers on
            // worker threads wait until the line is appended.
            this.tbSystemLog.Dispatcher.Invoke(new Action(delegate
            {
                // Each line is prefixed with the local time in year/month/day hour:minute:second
                // form, then a colon and space, and ends with a newline. The whole text is rebuilt
                // on every append.
                this.tbSystemLog.Text = this.tbSystemLog.Text + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss: ") + msg + "\n";
                this.svSystemlog.ScrollToBottom();
            }));
        }

        private void Debug(string msg, OptionState messageSource = OptionState.None, Exception ex = null)
        {
            AsyncLogger.GetInstance().Log(msg, messageSource, ex);
        }

        /// <summary>
        /// Flags every test tab's threads to stop by matching tab Name to TestID, stops monitoring
        /// and fault polling, waits 100 ms, then closes the link. The logger is shut down last,
        /// after the final disconnect message has been logged.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Stop all thread
            foreach (SELVENIXTestModel test in ConfigLoader.GetInstance().GetTestModels())
            {
                foreach (var item in this.tabControl1.Items)
                {
                    TabItem currentItem = item as TabItem;

                    // The match uses an ordinal comparison between the tab Name, set from TestID
                    // in InitializeTabItem, and the model's TestID.
                    if (currentItem != null && String.CompareOrdinal(test.TestID, currentItem.Name) == 0)
                    {
                        GUIDiagnosticTest guitest = currentItem.Content as GUIDiagnosticTest;
                        
                        if (guitest != null)
                            guitest.ShutdownThreads = true;
                    }
                }
            }

            GUIParameterMonitorTable.StopParaMonitor();
            sGUIFaultCodeTable.ShutDownFaultPollingThread();

            Thread.Sleep(100);
            AddMessageToSystemLog(DataLinkAccess.DataLinkAccess.Instance.DisconnectDataLink() ? ConfigLoader.GetInstance().TranslateMessage("4vgsvkn43cs") : ConfigLoader.GetInstance().TranslateMessage("fsdfdeghdf"));

            //shut down data logger
            AsyncLogger.GetInstance().Shutdown();
            IsConnected = false;
        }

        private void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors inside the
            // tabs. Checking the source keeps those inner selection changes from triggering the
            // license check.
            if (e.Source is TabControl)
            {
                if (this.tabControl1.SelectedIndex != 0 && this.tabControl1.SelectedIndex != this.tabControl1.Items.Count - 1) //not License tab and not about tab
                {
                    if (!ucLicense.IsSoftwareLicensed)
                    {
                        // Setting the index back to 0 raises SelectionChanged again, and that
                        // second pass leaves the selection alone because the first tab is allowed.
                        this.tabControl1.SelectedIndex = 0;
                        ShowMessageBox(ConfigLoader.GetInstance().TranslateMessage("8s9e5ybw45g"), ConfigLoader.GetInstance().TranslateMessage("2342erwerg"));
                    }
                }
            }
        }

        /// <summary>
        /// Marshals through Invoke, so it can be called from any thread. The calling thread blocks
        /// until the user dismisses the modal box, which is owned by this window.
        /// </summary>
        private void ShowMessageBox(string message, string caption = "")
        {
            this.Dispatcher.Invoke(new Action(delegate
            {
                MessageBox.Show(this, message, caption, MessageBoxButton.OK);
            }));
        }

        #endregion
    }
}
