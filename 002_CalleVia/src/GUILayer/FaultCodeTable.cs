using System;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;

using CalleVia.DataLinkAccess;
using CalleVia.DataModel;
using AsyncLogging;
using Options;

namespace CalleVia.GUILayer
{
    /// <summary>
    /// Interaction logic for GUIFaultCodeTable.xaml
    /// </summary>
    public partial class GUIFaultCodeTable : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Private Members
        /// <summary>
        /// Only one polling thread is kept; starting again while the flag is 1 creates nothing.
        /// </summary>
        private Thread FaultCodePollingThread;
        /// <summary>
        /// 0 means no poller is running and 1 means one is; the loop continues while this is above
        /// 0.
        /// </summary>
        private int faultPollingThreadFlag;
        #endregion

        #region Constructor
        #region Implement INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        } 
        #endregion
        
        // Binding interface for write-forward/read-back scenarios
        public System.Collections.ObjectModel.ObservableCollection<FaultCodeInfo> FaultCodeList
        {
            get
            {
                // The getter reads the shared model, so every table instance shows the same list.
                return FaultCodeModel.Instance.FaultCodeList;
            }
            set
            {
                // The goal is to notify PropertyChanged for some UI update.
                this.DataContext = this;

                // Set the SALVariable interface
                FaultCodeModel.Instance.FaultCodeList = value;
                
                // Notification
                NotifyPropertyChanged("FaultCodeList");
                // FaultCodeNumber is derived from the list's count, so it is notified with the
                // list.
                NotifyPropertyChanged("FaultCodeNumber");
            }
        }

        public uint FaultCodeNumber
        {
            get
            {
                if (FaultCodeList == null)
                {
                    return 0;
                }
                return (uint)FaultCodeList.Count;
            }
        }

        public GUIFaultCodeTable()
        {
            try
            {
                this.InitializeComponent();

                // This goes through the setter, so it also sets DataContext and replaces the
                // shared model list.
                FaultCodeList = new ObservableCollection<FaultCodeInfo>();
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("GUIFaultCodeTable", OptionState.Main, ex);
            }
        }
        #endregion

        #region Public Function
        public void ClearFaults()
        {
            // Simply clear all faults by clear the contents of the Fault Model.
            // Any SAL can clear the fault, not necessarily the GUIFaultCodeTable.
            FaultCodeList = new ObservableCollection<FaultCodeInfo>();
        }

        /// <summary>
        /// The thread is not joined; the loop exits after its current sleep, within about one
        /// second.
        /// </summary>
        public void ShutDownFaultPollingThread()
        {
            // If the FaultPollingThreadFlag is 0, means no polling thread, turn on the button to start polling thread.
            // If the FaultPollingThreadFlag is 1, means there is polling thread, turn the button into stop polling thread.
            faultPollingThreadFlag = 0;
        }
        public bool StartFaultPollingThread()
        {
            // Start a thread to read fault codes.
            try
            {
                if (faultPollingThreadFlag == 0)
                {
                    this.FaultCodePollingThread = new Thread(this.FaultPolling);
                    this.FaultCodePollingThread.IsBackground = true;
                    this.FaultCodePollingThread.Priority = ThreadPriority.Normal;

                    // Set to 1 before you do start, to avoid weird case where thread can't be started immediately. 
                    // In such case, button click toggle might not be wanted.
                    faultPollingThreadFlag = 1;

                    this.FaultCodePollingThread.Start();
                }
            }
            catch (Exception)
            {
                // False comes only from an exception while creating or starting the thread. A call
                // that finds a poller already running still returns true.
                return false;
            }
            return true;
        }
        #endregion

        #region Private Functions
        private void FaultPolling()
        {
            try
            {
                // A poller that was shut down and replaced ends even when the flag is 1 again.
                while (faultPollingThreadFlag > 0 && FaultCodePollingThread == Thread.CurrentThread)
                {
                    // While disconnected, a pass only sleeps, so polling resumes by itself after
                    // reconnecting.
                    if (DataLinkAccess.DataLinkAccess.Instance.IsConnected)
                    {
                        // Wait until the DataLinkAccess is free; the UI thread takes the lock for
                        // the read itself.
                        while (DataLinkAccess.DataLinkAccess.Instance.PollingLock)
                        {
                            Thread.Sleep(100);
                        }

                        // Send your stuff
                        UpdateFaultCodeModel(null);
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the polling thread.
                AsyncLogger.GetInstance().Log("FaultPolling", OptionState.None, ex);
            }
        }

        private void UpdateFaultCodeModel(object data)
        {
            /// .Net Design Pattern:
            /// It's the best to do model updates on UI Thread since most of the updates
            /// are triggered by UI changed and also the View is accessing.
            /// In this type of circumstances, don't try to use background thread since they
            /// need to lock the model for synchronization or imcrompatible. Do locking directly
            /// on UI thread.

            // Inform UI thread to updates
            try
            {
                // Check if in UI Thread
                if (CheckAccess())
                {
                    /////////////////////////////////////////////////////////////////////
                    // Inside UI Thread for synchronization
                    /////////////////////////////////////////////////////////////////////
                    // Lock the polling mechanism of the DataLinkAccess first in order to prevent crashes.
                    // The shared lock is waited on in 100 ms steps and taken at once when free, so
                    // the read does not overlap other users of PollingLock.
                    while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false))
                    {
                        Thread.Sleep(100);
                    }
                    FaultCodeModel.Instance.UpdateFaults();

                    // Release the lock in the end
                    DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;

                    // Inform GUI update
                    NotifyPropertyChanged("FaultCodeList");
                    NotifyPropertyChanged("FaultCodeNumber");
                }
                else
                {
                    // WaitCallback matches this method's signature, so it runs again on the UI
                    // thread, where CheckAccess is true.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.WaitCallback(UpdateFaultCodeModel), data);
                }
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("UpdateFaultCodeModel", OptionState.None, ex);
            }
        } 		
        #endregion
    }

    /// <summary>
    /// This is the single shared store of fault rows. It is created on first access to Instance.
    /// </summary>
    public class FaultCodeModel
    {
        #region Property
        private ObservableCollection<FaultCodeInfo> _FaultCodeList;
        public ObservableCollection<FaultCodeInfo> FaultCodeList
        {
            get
            {
                return _FaultCodeList;
            }
            set
            {
                _FaultCodeList = value;
            }
        }

        public bool FaultViolation
        {
            get
            {
                return _FaultViolation;
            }
        }

        public int[] FaultCodesToWatch
        {
            set
            {
                _FaultCodesToWatch = value;
                _FaultViolation = false;
            }
        }
        #endregion

        #region Private Members
        private bool _FaultViolation;
        private int[] _FaultCodesToWatch;
        private bool m_busy;
        #endregion

        #region Singleton Interface
        private static FaultCodeModel _instance = null;
        public static FaultCodeModel Instance
        {
            get { return _instance ?? (_instance = new FaultCodeModel()); }
        }
        #endregion

        #region Constructor
        private FaultCodeModel()
        {
            FaultCodeList = new ObservableCollection<FaultCodeInfo>();
            _FaultViolation = false;
            m_busy = false;
        }
        #endregion

        #region Public Functions
        public void UpdateFaults()
        {
            // This waits in 100 ms steps while another pass is marked busy.
            while (m_busy)
            {
                System.Threading.Thread.Sleep(100);
            }

            // Prevent reentrant from the SAL
            try
            {
                const int FAULT_CODE_BUFFER_SIZE = 1600;

                // 1600 bytes holds 133 whole 12-byte records; 133 × 12 = 1596.
                byte[] faultCodeBuffer = new byte[FAULT_CODE_BUFFER_SIZE];
                m_busy = true;
                UInt32 numberOfCodesReturned = 0;
                int numberOfBytesReturned = CalleVia.DataLinkAccess.DataLinkAccess.Instance.GetFaultCodeAsByteArray(ref faultCodeBuffer, ref numberOfCodesReturned);

                // The code count is used only as a non-zero check; parsing is driven by the byte
                // count.
                if (numberOfCodesReturned > 0)
                {
                    // Using tri-loop updates since it's most reliable and efficient and 
                    // get rid of iterators and garbage collections.
                    bool bNeedSort = false;
                    // Each record is 12 bytes: the fault code Int32 at offset 0, a second Int32 at
                    // 4, and one byte at 8. Bytes 9 to 11 are not read. For example, 36 bytes
                    // gives records at 0, 12 and 24.
                    for (int i = 0; i < numberOfBytesReturned; i += 12)
                    {
                        FaultCodeInfo readFault = new FaultCodeInfo(
                                                                        BitConverter.ToInt32(faultCodeBuffer, i),
                                                                        BitConverter.ToInt32(faultCodeBuffer, i + 4),
                                                                        faultCodeBuffer[i + 8]
                                                                    );
                        // Find if the code has been existed
                        FaultCodeInfo existingFault = FaultCodeList.FirstOrDefault(code => code.FaultCode == readFault.FaultCode);
                        
                        // Code found.
                        if (existingFault != null)
                        {
                            // Detect if needs an update
                            if (existingFault.IsFaultCodeChanged(readFault))
                            {
                                // The existing object is updated in place and moved to the front,
                                // so its identity in the list is kept.
                                existingFault.SetFaultCode(readFault);
                                
                                // Taking the changed object to the head.
                                FaultCodeList.Remove(existingFault);
                                FaultCodeList.Insert(0, existingFault);
                                bNeedSort = true;
                            }
                        }
                        // Code not found.
                        else
                        {
                            // Take the whole data into the Model buffer.
                            FaultCodeList.Insert(0, readFault);
                            bNeedSort = true;
                        }
                    }
                    if (bNeedSort)
                    {
                        // Sort the list on UI. (How stupid is .Net!)
                        FaultCodeList = new ObservableCollection<FaultCodeInfo>(FaultCodeList.OrderBy(e => e.FaultStatus));
                    }
                    
                    /// Special fault code comparison
                    /// 
                    /// _FaultCodesToWatch is set by the SAL.  A non-null value indicates that it cares about some fault codes
                    /// and will show a dialog when they occur.  This code does not check whether the dialog is showing
                    /// or is disabled.  The SAL needs to ignore the fault if the dialog is disabled.
                    if (_FaultCodesToWatch != null)
                    {
                        foreach (int fc in _FaultCodesToWatch)
                        {
                            // The match needs the status of an active fault, "NewFault", compared
                            // ordinally and so case-sensitive.
                            if (FaultCodeList.Any(p => ((p.FaultCode == fc) && (String.CompareOrdinal(p.FaultStatus, "NewFault") == 0))))
                            {
                                // Setting FaultCodesToWatch clears the flag; it is set again
                                // while a watched fault is still active.
                                _FaultViolation = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Parse errors are swallowed, and busy is cleared on both paths so later passes do
                // not wait forever.
                m_busy = false;
            }
            m_busy = false;
        }
        #endregion
    }
}
