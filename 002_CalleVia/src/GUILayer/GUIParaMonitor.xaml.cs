/*
 * Keeps a list of test-step parameters refreshed from the shared data link while a view shows
 * them. The constructor starts a background thread that wakes every second. While monitoring is
 * on, each pass takes the link's polling lock, reads each listed parameter in turn, then releases
 * the lock. StartParaMonitor and StopParaMonitor swap the list and rebind the view, and they use
 * the same lock so a swap never lands in the middle of a pass. A failed pass is logged and turns
 * monitoring off until the next start call.
 */
using System;
using System.Windows;
using CalleVia.DataModel;
using CalleVia.DataLinkAccess;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Threading;
using AsyncLogging;
using Options;

namespace CalleVia.GUILayer
{
    /// <summary>
    /// GUIParaMonitor.xaml 的交互逻辑
    /// </summary>
    public partial class GUIParaMonitor : UserControl
    {
        /// <summary>
        /// Null until the first start call. It is replaced as a whole rather than edited, and the
        /// background loop reads it directly.
        /// </summary>
        private ObservableCollection<ECMTestStep> ParaList;

        private bool MonitorFlag = false;
        private Thread MonitorThread;

        /// <summary>
        /// Zero means no loop thread. It is set to 1 just before the thread starts, so a second
        /// call does not spawn another loop, and back to 0 if creating or starting the thread
        /// throws.
        /// </summary>
        private int MonitorStatus = 0;

        public GUIParaMonitor()
        {
            try
            {
                InitializeComponent();
                StartMonitorThread();
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log(Strings.ECMOperationCalledProcessFailed("QueryAllParameters"), OptionState.None, ex);
            }
        }

        public ObservableCollection<ECMTestStep> ParaMonitoringList
        {
            get { return ParaList; }
        }

        private void StartMonitorThread()
        {
            try
            {
                if (MonitorStatus != 0)
                {
                    return; // thread already running
                }
                MonitorThread = new Thread(MonitorProcess);
                MonitorThread.IsBackground = true;
                MonitorThread.Priority = ThreadPriority.Normal;
                MonitorStatus = 1;
                MonitorThread.Start();
            }
            catch (Exception) { MonitorStatus = 0; }
        }

        private void MonitorProcess()
        {
            // The thread keeps ticking while monitoring is off; only MonitorFlag decides whether a
            // pass reads anything.
            while (MonitorStatus > 0)
            {
                try
                {
                    if (MonitorFlag)
                    {
                        // Waits until no other user holds the shared link, then claims it in the
                        // same step so this pass does not interleave with their traffic.
                        while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false))
                        {
                            Thread.Sleep(100);
                        }
                        if (ParaList != null)
                        {
                            foreach (ECMTestStep para in ParaList)
                            {
                                ECMParameter p = para; // the test step is read as its parameter element
                                if (!DataLinkAccess.DataLinkAccess.Instance.ReadParameter(ref p))
                                {
                                    // A failed read ends this pass early, and the rest of the list
                                    // waits for the next tick a second later.
                                    break;
                                }
                            }
                        }
                        DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;
                    }
                }
                catch (Exception ex)
                {
                    AsyncLogger.GetInstance().Log(Strings.ECMOperationCalledProcessFailed("QueryAllParameters"), OptionState.None, ex);
                    MonitorFlag = false;
                    // Frees the lock even when the failure happened while it was held, so other
                    // users of the link are not left spinning.
                    DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;
                }
                Thread.Sleep(1000);
            }
        }

        public void StartParaMonitor(ObservableCollection<ECMTestStep> mlist)
        {
            if (mlist == null)
            {
                return;
            }
            // The link is claimed in the same step as the wait ends, so a pass never runs while
            // the list is replaced.
            while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false)) 
            { 
                Thread.Sleep(100); 
            }
            ParaList = mlist;
            // Assigning this same object again would not count as a change, so going through null
            // first makes the list control re-evaluate its bindings and show the new collection.
            paramList.DataContext = null;
            paramList.DataContext = this;
            MonitorFlag = true;
            DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;
            
        }

        public void StopParaMonitor()
        {
            MonitorFlag = false;
            // Waits until no one holds the link, so a pass already under way finishes before the
            // list is replaced. This also waits out any other holder of the lock.
            while (DataLinkAccess.DataLinkAccess.Instance.PollingLock) 
            { 
                Thread.Sleep(10); 
            }
            // An empty list rather than null, so the bound view shows nothing instead of the last
            // values read.
            ParaList = new ObservableCollection<ECMTestStep>();
            paramList.DataContext = null;
            paramList.DataContext = this;
        }
    }
}
