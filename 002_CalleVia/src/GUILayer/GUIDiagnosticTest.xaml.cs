/*
 * Runs a diagnostic test from a user control. A background test thread steps the model's
 * CurrentState through a state machine: Initial, Preconditions, Save, StartEDM, StartMonitor,
 * TestSteps, StopEDM, Restore and Shutdown, with Abort leading into StopEDM. The Start button and
 * the other threads start or stop a run by changing mExecutingTests and CurrentState. Status and
 * operation texts pass through a locked queue that a poll thread drains into the model's
 * TestStatus and an OperationMessage event, while error and result texts are only kept as the last
 * ones for the end of the run. Written parameters are read before the steps and written back after
 * them, each time while holding the data link's PollingLock. SetTestModel must be assigned first,
 * because it builds the queue and starts the test and poll threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Threading;
using System.Globalization;
using System.Windows.Threading;
using CalleVia.DataLinkAccess;
using System.Diagnostics;
using System.ComponentModel;
using CalleVia.DataModel;
using TestConfigLoader;
using AsyncLogging;
using Options;

namespace CalleVia.GUILayer
{
    /// <summary>
    /// Interaction logic for GUIDiagnosticTest.xaml
    /// </summary>
    public partial class GUIDiagnosticTest : UserControl, INotifyPropertyChanged
    {
        /*============================================================*/
        /* Define Constant                                            */
        /*============================================================*/

        private const int ThreadRunStopped = 0;
        /// <summary>
        /// Every thread loop runs while mThreadRun is greater than ThreadRunStopped, so any value
        /// above 0 keeps the test, poll and monitoring threads looping.
        /// </summary>
        private const int ThreadRunActive = 1;

        /// <summary>
        /// Enumeration for the kind of a queued message
        /// </summary>
        private enum MessageKind : int
        {
            /// <summary>
            /// Status and Operation messages go on the queue for the poll thread. Error and Result
            /// messages are never queued; MessageQueue.Enqueue only remembers them as the last
            /// texts.
            /// </summary>
            Status = 0,
            Error = 1,
            Result = 2,
            Operation = 3
        }

        /// <summary>
        /// Message Queue Structure
        /// </summary>
        private class QueuedMessage
        {
            /// <summary>
            /// PollThread uses Level to decide whether the text is also sent as an operation
            /// message.
            /// </summary>
            public readonly MessageKind Level;
            public readonly string Text;

            public QueuedMessage(string aText, MessageKind aLevel)
            {
                Text = aText;
                Level = aLevel;
            }
        }

        /// <summary>
        /// External program to be started
        /// </summary>
        private struct ProgramLaunch
        {
            /// <summary>
            /// FileName is taken from the step's ParaName. Arguments holds the joined argument
            /// string built in the Analyze step.
            /// </summary>
            public string FileName;
            public string Arguments;
        }

        /// <summary>
        /// Message Queue class
        /// </summary>
        private class MessageQueue
        {
            /// <summary>
            /// The queue object is also the lock used by Pop and by Enqueue for Status and
            /// Operation messages.
            /// </summary>
            private readonly Queue<QueuedMessage> mQueue;
            /// <summary>
            /// Set only by Error messages. RunAbort and RunTestAbort read it at the end of a run.
            /// </summary>
            private string mLastErrorText;
            /// <summary>
            /// Set by both Error and Result messages. RunTestAbort queues it again as the final
            /// operation message of a run.
            /// </summary>
            private string mLastStatusText;

            /// <summary>
            /// Constructor for the message queue
            /// </summary>
            public MessageQueue()
            {
                mQueue = new Queue<QueuedMessage>();
            }

            /// <summary>
            /// Pop a message off the queue
            /// </summary>
            public QueuedMessage Pop
            {
                get
                {
                    // The test thread, the UI thread and the thread pool enqueue while the poll
                    // thread takes messages, so the queue is locked for both.
                    lock (mQueue)
                    {
                        // Dequeue throws InvalidOperationException on an empty queue, so
                        // PollThread checks Count before it reads this property.
                        return mQueue.Dequeue();
                    }
                }
            }

            /// <summary>
            /// Count items in the queue
            /// </summary>
            public int Count
            {
                get
                {
                    // Read outside the lock. PollThread uses it only to decide whether to call
                    // Pop.
                    return mQueue.Count;
                }
            }

            /// <summary>
            /// Return the last error message
            /// </summary>
            public string GetLastErrorText()
            {
                // Null until an Error message arrives in the current run, because ClearLastText
                // resets it at each run start.
                return (mLastErrorText);
            }

            /// <summary>
            /// Return the last status message
            /// </summary>
            public string GetLastStatusText()
            {
                return (mLastStatusText);
            }

            /// <summary>
            /// Forget the last error and status message of an earlier run
            /// </summary>
            public void ClearLastText()
            {
                // Called by RunInitialize, so a failure text from a previous run is not shown
                // again at the end of this one.
                mLastErrorText = null;
                mLastStatusText = null;
            }

            /// <summary>
            /// Post a message on the queue to be sent
            /// </summary>
            /// <param name="aMessage">Message to be posted to the queue</param>
            /// <param name="aKind">Kind of message</param>
            public void Enqueue(string aMessage, MessageKind aKind)
            {
                // Null or empty texts are ignored. For example, an empty fault text from a failed
                // precondition check leaves the last error unchanged and queues nothing.
                if (!string.IsNullOrEmpty(aMessage))
                {
                    //Errors and results are only stored, status and operation messages are queued
                    switch (aKind)
                    {
                        case MessageKind.Error:
                            // An error also becomes the last status text, so RunTestAbort repeats
                            // it as the final operation message.
                            mLastStatusText = aMessage;
                            mLastErrorText = aMessage;
                            break;
                        case MessageKind.Result:
                            mLastStatusText = aMessage;
                            break;
                        case MessageKind.Status:
                        case MessageKind.Operation:
                            // Producers on the test thread, the UI thread and the thread pool take
                            // the same lock as Pop.
                            lock (mQueue)
                            {
                                mQueue.Enqueue(new QueuedMessage(aMessage, aKind));
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /*============================================================*/
        /* Event Declare                                              */
        /*============================================================*/
        public delegate void EventHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised for message boxes, debug messages, parameter monitoring, the close button and
        /// print requests. Every call except the one in SetTestStatus raises it without a null
        /// check, so it needs a subscriber by the time SetTestModel starts the threads.
        /// </summary>
        public event EventHandler SendEvent;

        /*============================================================*/
        /* Define Local Variable                                      */
        /*============================================================*/
        private readonly EventArgs mParameterMonitorEventArgs;
        /// <summary>
        /// These three argument objects are created once and reused. Their fields are overwritten
        /// before each send, and mParameterMonitorEventArgs also switches its EventType between
        /// monitoring, hide-close and show-close.
        /// </summary>
        private readonly EventArgs mOperationMessage;
        private readonly EventArgs mDebugMessage;
        /// <summary>
        /// Set to true only by the Start click. It is cleared by the Stop click, RunAbort, the
        /// monitoring thread, a failed step and a failed async process. The save retries, the step
        /// loop, the timeout countdown and the result-file wait all stop once it turns false.
        /// </summary>
        private bool mExecutingTests = false;
        /// <summary>
        /// Set when the test steps begin. RunShutdown shows the completion message only when it is
        /// true, so a run that ends before the steps shows none.
        /// </summary>
        private bool mMonitoring = false;

        /// <summary>
        /// The same object becomes the control's DataContext, so the bindings see the state, status
        /// and progress changes made here.
        /// </summary>
        public SELVENIXTestModel mDiagnosticTest = null;
        /// <summary>
        /// Holds the single step whose async process is running. RunProcessAsync reads it and sets
        /// it back to null.
        /// </summary>
        private ECMTestStep mAsyncOperation;
        /// <summary>
        /// Starts as the model's EDM prefix. RunStartEDM replaces it with the path handed to
        /// StartEDMEvent, and the Analyze step later copies that file.
        /// </summary>
        private string mOutputDataFileNamePrefix;
        /// <summary>
        /// The file-name part of mOutputDataFileNamePrefix. RunProcess builds the result and
        /// capture paths from it.
        /// </summary>
        private string mOutputDataFileName;
        private MessageQueue mMessageQueue;
        private Thread tTestThread = null;
        private Thread tPollingThread = null;
        private Thread tMonitoringThread = null;
        /// <summary>
        /// Shared by all three thread loops as their run flag.
        /// </summary>
        private int mThreadRun;

        #region PropertyChange

        /// <summary>
        /// Property change event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Send property change event
        /// </summary>
        /// <param name="aProperty">Changed property</param>
        private void NotifyPropertyChanged(string aProperty)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(aProperty));
        }

        #endregion

        #region Initialization

        /// <summary>
        /// GUIDiagnosticTest Constructor
        /// </summary>
        public GUIDiagnosticTest()
        {
            // Errors are logged through AsyncLogger, because no SendEvent subscriber can exist
            // while the constructor runs.
            try
            {
                InitializeComponent();

                mParameterMonitorEventArgs = new EventArgs(EventDefinition.StartParameterMonitoring);
                mOperationMessage = new EventArgs(EventDefinition.OperationMessage);
                mDebugMessage = new EventArgs(EventDefinition.DebugMessage);
                mThreadRun = ThreadRunStopped;
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("EM_CreateGUIClass", OptionState.None, ex);
            }
        }

        /*============================================================*/
        /* Set the Test Model for the GUI                             */
        /*============================================================*/
        public SELVENIXTestModel SetTestModel 
        { 
            // Setter only. The assignment order matters: the queue must exist before the test and
            // poll threads start, because both use it at once.
            set 
            {
                mDiagnosticTest = value;

                //Only use the second mode if the test include the drodown list
                if (mDiagnosticTest.DropDownList.Count > 0)
                {
                    // With option choices, Start stays disabled until
                    // comboOptionSelection_SelectionChanged sees a non-blank selection.
                    comboOptionSelection.ItemsSource = mDiagnosticTest.DropDownList;
                    btnStart.IsEnabled = false;
                }
                else
                {
                    comboOptionSelection.Visibility = Visibility.Collapsed;
                }

                // All XAML bindings of this control resolve against the test model.
                this.DataContext = value;

                mOutputDataFileNamePrefix = mDiagnosticTest.EdmOutputFilePrefix;

                // Each assignment creates a new queue, which drops any texts still queued.
                mMessageQueue = new MessageQueue();

                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationInfo"), MessageKind.Status);

                // One progress unit per second of step timeout. For example, steps with timeouts
                // 10, 0 and 5 give a maximum of 15, matching the TestStep increments in
                // RunEngineOperation.
                mDiagnosticTest.MaxProgressBar = mDiagnosticTest.OperationList.Sum(e => e.TimeOut);

                // Starts a test thread only while mThreadRun is stopped, so a second assignment
                // does not start a second test thread.
                InitDiagnosticTestEngine();

                StartPollThread();
            } 
        }

        public bool ShutdownThreads
        {
            set
            {
                // True stops the loops at their next check, which is within one sleep of 100, 250
                // or 500 ms plus any work in progress. False marks them active.
                mThreadRun = value ? ThreadRunStopped : ThreadRunActive;
            }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Ask the owner to show a message box
        /// </summary>
        /// <param name="aMessage">Message to be shown</param>
        /// <param name="aCaption">Additional text for the message box</param>
        private void ShowMessage(string aMessage, string aCaption = "")
        {
            // The owner shows the box, which lets the test thread ask for a message box too. The
            // caption travels in StringPara.
            SendEvent(this, new EventArgs(EventDefinition.ShowMessageBox)
            {
                EventDescription = aMessage,
                StringPara = aCaption
            });
        }

        /// <summary>
        /// start the thread that runs the test sequence
        /// </summary>
        private void InitDiagnosticTestEngine()
        {
            try
            {
                // mThreadRun is set to active before Start, so the new thread's loop condition
                // already holds when the thread begins.
                if (mThreadRun == ThreadRunStopped)
                {
                    // Background threads do not keep the process alive when the application exits.
                    tTestThread = new Thread(this.EngineDiagnosticTestThread ) 
                    {   IsBackground = true, 
                        Priority = ThreadPriority.Normal, 
                    };
                    mThreadRun = ThreadRunActive;
                    tTestThread.Start();
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_InitDiag", 
                    ObjectPara = ex, 
                    Source = OptionState.None
                });

            }
        }

        /// <summary>
        /// start the thread for monitoring the test preconditions
        /// </summary>
        private void StartMonitoringThread()
        {
            try
            {
                // One monitoring thread serves every later run, so it is started only once.
                if (tMonitoringThread != null && tMonitoringThread.IsAlive)
                {
                    return;
                }
                // A thread that has left its loop is replaced. Its loop ends only when mThreadRun
                // stops or an exception escapes it.
                tMonitoringThread = new Thread(this.MonitoringThread)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Normal,
                };
                tMonitoringThread.Start();
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_InitDiag",
                    ObjectPara = ex,
                    Source = OptionState.None
                });

            }
        }

        /// <summary>
        /// start the polling thread for the message queue
        /// </summary>
        private void StartPollThread()
        {
            try
            {
                // Started on every SetTestModel assignment, without checking for an earlier poll
                // thread.
                tPollingThread = new Thread(this.PollThread)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Normal,
                };
                tPollingThread.Start();
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_InitDiag",
                    ObjectPara = ex,
                    Source = OptionState.None
                });

            }
        }

        /// <summary>
        /// reset the start button on the GUI thread
        /// </summary>
        /// <param name="obj"></param>
        private void UpdateStatus(object obj)
        {
            // Called from the test thread at the end of a run. On the UI thread it calls
            // btnStart_Click with a null sender, which skips the print check and resets the
            // button. For example, after a normal run the content is BTN_Stop and CurrentState is
            // None, so the BTN_Restart-or-None branch restores BTN_Start.
            try
            {
                // See if the current thread has access
                if (!this.CheckAccess())
                {
                    // BeginInvoke does not wait, so the test thread goes on while the UI thread
                    // runs the reset.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new WaitCallback(UpdateStatus), obj);
                }
                else
                {
                    btnStart_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_UpdateGuiElements",
                    ObjectPara = ex,
                    Source = OptionState.None
                });
            }
        }
        
        /// <summary>
        /// Every 250 ms, and only while the state is TestSteps and mExecutingTests is set, this
        /// loop checks the preconditions again and the fault-code watch. Unlike RunPreconditions,
        /// it passes false as the third argument.
        /// </summary>
        private void MonitoringThread()
        {
            try
            {
                while (mThreadRun > ThreadRunStopped)
                {
                    if ((mDiagnosticTest.CurrentState == TestState.TestSteps) && (mExecutingTests))
                    {
                        try
                        {
                            string FaultMessage = string.Empty;

                            // A failed precondition or any watched fault-code violation causes an
                            // abort.
                            if ((!DataLinkAccess.DataLinkAccess.Instance.TestPreconditionsMet(mDiagnosticTest.PreconditionParaList, ref FaultMessage, false)) ||
                                (FaultCodeModel.Instance.FaultViolation))
                            {
                                // Checked again so the abort only moves the state away from
                                // TestSteps and does not overwrite a state set meanwhile by the
                                // test thread.
                                if (mDiagnosticTest.CurrentState == TestState.TestSteps)
                                {
                                    // Clearing the flag ends RunTestSteps' loop and any timeout
                                    // countdown. Because the state is Abort, RunTestSteps then
                                    // leaves it alone instead of moving to StopEDM.
                                    mExecutingTests = false;
                                    mDiagnosticTest.CurrentState = TestState.Abort;
                                    mMessageQueue.Enqueue(FaultMessage, MessageKind.Error);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                            {
                                EventDescription = "EM_PollingThreadRun",
                                ObjectPara = ex,
                                Source = OptionState.None
                            });
                        }
                    }

                    Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_PollingThreadStop",
                    ObjectPara = ex,
                    Source = OptionState.None
                });
            }
        }

        /// <summary>
        /// Takes at most one message per 100 ms cycle, so ten queued messages take about a second
        /// to appear.
        /// </summary>
        private void PollThread()
        {
            try
            {
                while (mThreadRun > ThreadRunStopped)
                {
                    if (mMessageQueue.Count > 0)
                    {
                        QueuedMessage newMessage = mMessageQueue.Pop;

                        // Error and Result messages never reach the queue, so only Status and
                        // Operation need cases.
                        switch (newMessage.Level)
                        {
                            case MessageKind.Status:
                                SetTestStatus(newMessage.Text, false);
                                break;
                            case MessageKind.Operation:
                                SetTestStatus(newMessage.Text, true);
                                break;
                        };
                    }

                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_PollingThreadStop",
                    ObjectPara = ex,
                    Source = OptionState.None
                });
            }
        }

        /// <summary>
        /// Called at the start of each run to prepare it: it hides the close button, sets the state
        /// to Initial and sets the progress to 0.
        /// </summary>
        private void AbortTest()
        {
            //Hide the close button
            mParameterMonitorEventArgs.EventType = EventDefinition.HideClose;
            // EventType is changed on the shared argument object, so later sends must set it
            // again, as RunStartMonitoring does.
            SendEvent(this, mParameterMonitorEventArgs);

            //This will allow the abort to process
            mDiagnosticTest.CurrentState = TestState.Initial;
            mDiagnosticTest.TestStep = 0;
        }

        private void RunInitialize()
        {
            // Queued as Operation, so the text also goes out as an operation message.
            mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationCheckPre"), MessageKind.Operation);
            // mMonitoring and the last error and status texts are cleared at the start of each run
            // so the completion message and the final error depend only on this run.
            mDiagnosticTest.CurrentState = TestState.Preconditions;
            mMonitoring = false;
            mMessageQueue.ClearLastText();
        }

        /// <summary>
        /// The precondition check passes true as its third argument. On success the state moves to
        /// Save; on failure the fault text is recorded as the error and the state moves to Abort.
        /// </summary>
        private void RunPreconditions()
        {
            string FaultText = string.Empty;

            //Check the test conditions;
            if (DataLinkAccess.DataLinkAccess.Instance.TestPreconditionsMet(mDiagnosticTest.PreconditionParaList, ref FaultText, true) &&
                (!FaultCodeModel.Instance.FaultViolation))
            {
                // The loop stops at the first continuously checked precondition, so the monitoring
                // thread is started at most once per run.
                foreach (PreconditionParameter check in mDiagnosticTest.PreconditionParaList)
                {
                    if (check.CheckContinuously)
                    {
                        // The monitoring thread is started only when at least one precondition has
                        // to be checked continuously, and only if it is not running yet.
                        StartMonitoringThread();
                        break;
                    }
                }
                mDiagnosticTest.CurrentState = TestState.Save;
            }
            else
            {
                mDiagnosticTest.CurrentState = TestState.Abort;
                mMessageQueue.Enqueue(FaultText, MessageKind.Error);
            }
        }

        /// <summary>
        /// Reads the current ECM value of every parameter that a Write step will change, so
        /// RunRestore can write it back. It always releases PollingLock before returning and moves
        /// to StartEDM unless it aborted.
        /// </summary>
        private Stack<ECMTestStep> RunSaveParameters()
        {
            Stack<ECMTestStep> RestoreParameters = new Stack<ECMTestStep>();

            try
            {
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationSave"), MessageKind.Operation);

                //Wait for polling to finish before continuing
                // The data link is taken as soon as it is free and held for the whole save, so no
                // other reader uses it between the reads. The lock is released below on every
                // path, including the catch.
                while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false))
                {
                    Thread.Sleep(100);
                }

                // Only Write steps are saved. Execute, Analyze, Compare and Wait steps change
                // nothing that needs restoring.
                foreach (ECMTestStep parameter in mDiagnosticTest.OperationList)
                {
                    if (parameter.Operation == TestStepOperation.Write)
                    {
                        // ReadParameter takes its argument by ref, and a foreach variable cannot
                        // be passed by ref, so the step goes through a local.
                        ECMTestStep newParameter = parameter;

                        // Contains uses the step's equality, so a step already on the stack is not
                        // read or pushed again.
                        if (!RestoreParameters.Contains(newParameter))
                        {
                            int Retries = 0;
                            bool Saved;

                            // Each failed read waits 1 s and queues a retry message. With three
                            // retries that makes up to four reads and about 3 s of waiting.
                            // Clearing mExecutingTests stops further retries.
                            while (!(Saved = DataLinkAccess.DataLinkAccess.Instance.ReadParameter(ref newParameter)) && mExecutingTests && (Retries < 3))
                            {
                                Thread.Sleep(1000);
                                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationRetry"), MessageKind.Operation);
                                Retries++;
                            }

                            // Aborts only when all four reads failed; a fourth read that succeeds
                            // saves the value.
                            if (Retries >= 3 && !Saved)
                            {
                                // The failure text is queued as Operation to show now and as Error
                                // so the end-of-run dialog repeats it. The break leaves the
                                // remaining steps unsaved.
                                mDiagnosticTest.CurrentState = TestState.Abort;
                                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_FailMessageComm"), MessageKind.Operation);
                                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_FailMessageComm"), MessageKind.Error);
                                break;
                            }

                            // A stack, so RunRestore writes the values back in the reverse order
                            // of saving.
                            RestoreParameters.Push(newParameter);
                        }
                    }
                }
            }
            catch
            {
                // An exception aborts the run and empties the stack, so RunRestore writes nothing
                // back.
                mDiagnosticTest.CurrentState = TestState.Abort;
                RestoreParameters.Clear();
            }

            // Released on every path, including after the catch above, so data-link polling can
            // resume.
            DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;

            //Wait for polling to finish before continuing
            Thread.Sleep(100);

            // Keeps Abort when the read failures or an exception set it; otherwise the run moves
            // on to StartEDM.
            if (mDiagnosticTest.CurrentState != TestState.Abort)
            {
                mDiagnosticTest.CurrentState = TestState.StartEDM;
            }

            return RestoreParameters;
        }

        private void RunStartEDM()
        {
            //Read in the ID and append it to the name
            object engineDataId = string.Empty;
            // engineDataId starts as an empty string, so if the read does not set it, the
            // placeholder below is replaced with nothing.
            DataLinkAccess.DataLinkAccess.Instance.ReadParameter(Definitions.EngineDataID, ECMParameterType.Int, ref engineDataId);
            // The prefix from the model gets a timestamped path added, and the PacnId placeholder
            // in it is then replaced by the ID that was read.
            mOutputDataFileNamePrefix = mDiagnosticTest.EdmOutputFilePrefix + ConfigLoader.BuildTimestampedPath();
            mOutputDataFileNamePrefix = mOutputDataFileNamePrefix.Replace(Definitions.PacnId, engineDataId.ToString());

            // On success the run moves to StartMonitor. On failure the text goes out as Operation
            // and Error and the run aborts.
            if (DataLinkAccess.DataLinkAccess.Instance.StartEDMEvent(mDiagnosticTest.EDMParaList, mOutputDataFileNamePrefix))
            {
                mDiagnosticTest.CurrentState = TestState.StartMonitor;
            }
            else
            {
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationFailED"), MessageKind.Operation);
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationFailED"), MessageKind.Error); 
                mDiagnosticTest.CurrentState = TestState.Abort;
            }
        }

        /// <summary>
        /// Start the monitoring parameters for the test  and delay so the dialog can be shown
        /// </summary>
        private void RunStartMonitoring()
        {
            //Set the paramater list to be monitored
            Thread.Sleep(100);

            // The monitoring event is sent only when there are parameters to monitor. The sleeps
            // around it give the owner time to show its dialog.
            if (mDiagnosticTest.MonitorParaList.Count > 0)
            {
                // EventType is set again because AbortTest and RunTestAbort change the same shared
                // object.
                mParameterMonitorEventArgs.EventType = EventDefinition.StartParameterMonitoring;
                mParameterMonitorEventArgs.ObjectPara = mDiagnosticTest.MonitorParaList;
                SendEvent(this, mParameterMonitorEventArgs);
            }

            Thread.Sleep(100);

            mDiagnosticTest.CurrentState = TestState.TestSteps;
        }

        /// <summary>
        /// Execute Test Steps for the diagnostic
        /// </summary>
        private void RunTestSteps()
        { 
            // Marks that the steps began, so RunShutdown later shows the completion message.
            mMonitoring = true;

            if (DataLinkAccess.DataLinkAccess.Instance.StartWriteParameter())
            {
                foreach (ECMTestStep operationPara in mDiagnosticTest.OperationList)
                {
                    // Each step runs only while mExecutingTests holds, and its result is ANDed
                    // into the flag. For example, if step 2 fails, the flag turns false and step 3
                    // is never run. The non-short-circuit & still calls RunEngineOperation first.
                    if (mExecutingTests)
                        mExecutingTests = RunEngineOperation(operationPara) & mExecutingTests;
                    else
                        break;
                }
            }
            else
            {
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationStartWrite"), MessageKind.Operation);
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationStartWriteFail"), MessageKind.Error);
                mDiagnosticTest.CurrentState = TestState.Abort;
            }

            // A failed step leaves the state at TestSteps and continues to StopEDM normally. Abort
            // is kept only when set by the monitoring thread, the Stop button or a failed
            // StartWriteParameter.
            if (mDiagnosticTest.CurrentState != TestState.Abort)
            {
                mDiagnosticTest.CurrentState = TestState.StopEDM;
            }
        }

        private void RunStopEDM()
        {
            DataLinkAccess.DataLinkAccess.Instance.StopEDMEvent();

            // Gives StopEDMEvent 500 ms before the saved values are written back.
            Thread.Sleep(500);

            mDiagnosticTest.CurrentState = TestState.Restore;
        }

        private void RunRestore(Stack<ECMTestStep> RestoreParameters)
        {
            //Wait for polling to finish before continuing, and take the data link at once when free
            while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false))
            {
                Thread.Sleep(100);
            }

            // Each saved value gets up to four writes, 500 ms apart. If the data link disconnects,
            // the loop stops and the values left on the stack are not written.
            while (RestoreParameters.Count > 0 && DataLinkAccess.DataLinkAccess.Instance.IsConnected == true)
            {
                int Retry = 0;
                ECMTestStep newParameter = RestoreParameters.Pop();

                while (!DataLinkAccess.DataLinkAccess.Instance.WriteParameter(newParameter, true) && (Retry < 3) )
                {
                    Thread.Sleep(500);
                    Retry++;
                }

                Thread.Sleep(100);
            }

            // Released after the writes so the data link's polling can resume.
            DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;

            //Allow polling thread to take back control
            mDiagnosticTest.CurrentState = TestState.Shutdown;
        }

        private void RunShutdown()
        {
            // None ends the test thread's inner loop at its default case. The catch below leaves
            // it at None too.
            mDiagnosticTest.CurrentState = TestState.None;

            //Clean out the edm output directory
            try
            {
                // Deletes every file in the secondary data root, including the trimmed data copy
                // made by the Analyze step.
                string[] Files = Directory.GetFiles(ConfigLoader.GetSecondaryDataRoot());

                if (Files.Length > 0)
                {
                    foreach(string fileName in Files)
                    {
                        File.Delete(fileName);
                    }
                }
            }
            catch
            {
                mDiagnosticTest.CurrentState = TestState.None;
            }

            // Reached after both normal runs and aborts, so an abort during the steps also shows
            // the completion message.
            if (mMonitoring == true)
            {
                ShowMessage(ConfigLoader.GetInstance().TranslateMessage("USER_OperationComplete"), "");
                mMonitoring = false;
            }
        }

        /// <summary>
        /// Clears mExecutingTests, reports the abort together with the last error text, then moves
        /// to StopEDM. The run therefore still stops EDM, restores the saved values and shuts down.
        /// </summary>
        private void RunAbort()
        {
            //Got an exception, abort the test and restore the parameters
            mExecutingTests = false;

            mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationAbort"), MessageKind.Operation);

            //Send out last minute status message so the user knows why the test was aborted
            mDebugMessage.EventDescription = ConfigLoader.GetInstance().TranslateMessage("EM_PollingThreadRun") + " " + mMessageQueue.GetLastErrorText();
            mDebugMessage.ObjectPara = new Exception();
            mDebugMessage.Source = OptionState.None;
            SendEvent(this, mDebugMessage);

            //Checking communication is complete and stop
            mDiagnosticTest.CurrentState = TestState.StopEDM;
        }

        /// <summary>
        /// Runs after every run, whether it ended normally or by abort. It shows the close button,
        /// reports any error from this run, sets the progress bar to full and resets the Start
        /// button.
        /// </summary>
        private void RunTestAbort()
        {
            //Show the close button
            mParameterMonitorEventArgs.EventType = EventDefinition.ShowClose;
            SendEvent(this, mParameterMonitorEventArgs);

            mDiagnosticTest.CurrentState = TestState.None;

            // The last error is cleared at each run start, so only an error from this run opens
            // the dialog.
            if (!string.IsNullOrEmpty(mMessageQueue.GetLastErrorText()))
            {
                ShowMessage(mMessageQueue.GetLastErrorText(), "");
            }

            // A null text, when no error or result came in, is ignored by Enqueue.
            mMessageQueue.Enqueue(mMessageQueue.GetLastStatusText(), MessageKind.Operation);

            //Last message so update the progress bar status
            mDiagnosticTest.TestStep = mDiagnosticTest.MaxProgressBar;

            // Resets the Start button through the UI thread, as traced at UpdateStatus.
            UpdateStatus(null);
        }

        /// <summary>
        /// Run test sequence in background
        /// </summary>
        private void EngineDiagnosticTestThread()
        {
            try
            {
                while (mThreadRun > ThreadRunStopped)
                {
                    if ((mExecutingTests == true) && (DataLinkAccess.DataLinkAccess.Instance.IsConnected == true))
                    {
                        //Setup the initial state
                        AbortTest();

                        bool ThreadRunState = true;
                        // Stays empty when Save never runs, so RunRestore then has nothing to
                        // write.
                        Stack<ECMTestStep> RestoreParameters = new Stack<ECMTestStep>();
                        
                        /* Sequence the commands needed to execute the test */
                        while (ThreadRunState == true)
                        {
                            try
                            {
                                switch (mDiagnosticTest.CurrentState)
                                {
                                    case TestState.Initial:
                                        RunInitialize();
                                        break;
                                    case TestState.Preconditions:
                                        RunPreconditions();
                                        break;
                                    case TestState.Save:
                                        RestoreParameters = RunSaveParameters();
                                        break;
                                    case TestState.StartEDM:
                                        RunStartEDM();
                                        break;
                                    case TestState.StartMonitor:
                                        RunStartMonitoring();
                                        break;
                                    case TestState.TestSteps:
                                        RunTestSteps();
                                        break;
                                    case TestState.StopEDM:
                                        RunStopEDM();
                                        break;
                                    case TestState.Restore:
                                        RunRestore(RestoreParameters);
                                        break;
                                    case TestState.Shutdown:
                                        RunShutdown();
                                        break;
                                    // Abort leads through StopEDM, Restore and Shutdown to None.
                                    case TestState.Abort:
                                        RunAbort();
                                        break;
                                    default:
                                        ThreadRunState = false;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // CurrentState is not changed here, so the loop continues from
                                // whatever state the failing handler left. PollingLock is released
                                // in case the handler held it.
                                ShowMessage(ex.Message, "");
                                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationAbort"), MessageKind.Result);
                                UpdateStatus(null);
                                DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;
                            }
                        }

                        RunTestAbort();
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "Exception in Testing",
                    ObjectPara = ex,
                    Source = OptionState.None
                });
            }
        }

        /// <summary>
        /// Run an diagnostic test step
        /// </summary>
        /// <param name="operation">Test step to be executed</param>
        private bool RunEngineOperation(ECMTestStep operation)
        {
            int i;
            bool Results = true;
            int FailCode = 0;
            mMessageQueue.Enqueue(operation.StatusText, MessageKind.Operation);

            switch (operation.Operation)
            {
                case TestStepOperation.Write:
                    // Waits until no one else holds the data link, then takes it at once for the write.
                    while (Interlocked.CompareExchange(ref DataLinkAccess.DataLinkAccess.Instance.PollingLock, true, false)) { System.Threading.Thread.Sleep(100); }
                    // Up to four writes, each retry queuing a message and waiting 1 s.
                    i = 0;
                    while (!(Results = DataLinkAccess.DataLinkAccess.Instance.WriteParameter(operation, false)) && i < 3)
                    {
                        mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_CommandRetry"), MessageKind.Operation);
                        Thread.Sleep(1000);
                        i++;
                    }
                    // Results holds the last of up to four attempts, so true means one of them
                    // succeeded.
                    DataLinkAccess.DataLinkAccess.Instance.PollingLock = false;
                    break;
                // A failed execution records the fail text as the run's error.
                case TestStepOperation.Execute:
                    if (!DataLinkAccess.DataLinkAccess.Instance.ExecuteOperation(operation.ParaName, operation.WriteValue))
                    {
                        Results = false;
                        mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_FailMessage"),
                                MessageKind.Error);
                    }
                    break;
                case TestStepOperation.Analyze:
                    // ParaValue is split on single spaces into tokens.
                    List<string> Parameters = new List<string>(operation.ParaValue.Split(new char[] { ' ' }));
                    for (i = 0; i < Parameters.Count; i++)
                    {
                        // check if the parameter value has to be loaded from the ECM
                        if (Parameters[i].StartsWith(Definitions.OperationOptionLoad))
                        {
                            object loadValue = null;
                            DataLinkAccess.DataLinkAccess.Instance.ReadParameter(Parameters[i].Replace(Definitions.OperationOptionLoad, ""), ECMParameterType.String, ref loadValue);
                            Parameters[i] = loadValue.ToString().Trim(new char[] { '\0' });
                        }
                    }
                    mOutputDataFileName = Path.GetFileName(mOutputDataFileNamePrefix);
                    // The recorded file is copied into the secondary data root, overwriting any
                    // earlier copy, so the original stays unchanged.
                    File.Copy(mOutputDataFileNamePrefix, ConfigLoader.GetSecondaryDataRoot() + Definitions.EDMName + mOutputDataFileName, true);
                    List<string> FileData = new List<string>(File.ReadAllLines(ConfigLoader.GetSecondaryDataRoot() + Definitions.EDMName + mOutputDataFileName));
                    // Drops the last line of the copy. An empty file makes RemoveAt throw, and the
                    // test thread's catch handles that.
                    FileData.RemoveAt(FileData.Count - 1);
                    File.WriteAllLines(ConfigLoader.GetSecondaryDataRoot() + Definitions.EDMName + mOutputDataFileName, FileData.ToArray()); //Drop the final line of the data file
                    // The final argument order is the copy's directory, its file name, and then
                    // the tokens.
                    Parameters.Insert(0, ConfigLoader.GetSecondaryDataRoot() + Definitions.EDMName);
                    Parameters.Insert(1, mOutputDataFileName);
                    ProgramLaunch launch = new ProgramLaunch()
                    {
                        FileName = operation.ParaName,
                        Arguments = Parameters.Aggregate(String.Empty, (x, y) => x + y + Definitions.DoubleSpace)
                    };

                    // An async step returns at once with Results still true. The outcome arrives
                    // later through RunProcessAsync, which can stop the test.
                    if (operation.ParaType == ECMParameterType.Async)
                    {
                        mAsyncOperation = operation;
                        System.Threading.ThreadPool.QueueUserWorkItem(RunProcessAsync, launch);
                    }
                    else
                    {
                        // A fail code of 0 means a pass. The code also selects the fail text
                        // below.
                        FailCode = RunProcess(launch);
                        Results = (FailCode == 0);
                    }
                    break;
                case TestStepOperation.Compare:
                    object readValue = null;
                    if (DataLinkAccess.DataLinkAccess.Instance.ReadParameter(operation.ParaName, operation.ParaType, ref readValue))
                    {
                        //Fixed Point
                        Results = CompareTest(operation, System.Convert.ToDouble(readValue, CultureInfo.InvariantCulture));

                        if (!Results && !string.IsNullOrEmpty(operation.GetFailText(FailCode)))
                        {
                            mMessageQueue.Enqueue(operation.GetFailText(FailCode), MessageKind.Error);
                        }
                    }
                    else
                    {
                        Results = false;
                    }
                    break;
                // A Wait step does nothing itself; only the timeout countdown below applies.
                case TestStepOperation.Wait:
                    break;
                default:

                    // An unknown operation is reported, but Results stays true.
                    SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                    {
                        EventDescription = "Exception in Testing",
                        ObjectPara = new Exception("Error with test options " + operation.Operation),
                        Source = OptionState.None
                    });
                    break;
            }


            //Time based exit state
            if (operation.TimeOut > 0)
            {
                //Pass the test at least once
                if (Results)
                {
                    Stopwatch Timer = new Stopwatch();
                    Timer.Start();

                    //Count down the time period
                    int Seconds = 0;
                    // Polled every 250 ms and acted on once per whole second. For example, a
                    // TimeOut of 5 adds 1 to TestStep five times and shows remaining times 4 down
                    // to 0, about 5 s in all. Clearing mExecutingTests ends it early, and a failed
                    // step skips it.
                    while ((Seconds < operation.TimeOut) && mExecutingTests)
                    {
                        if (Seconds != (int)Timer.Elapsed.TotalSeconds)
                        {
                            Seconds = (int)Timer.Elapsed.TotalSeconds;

                            mDiagnosticTest.TestStep += 1;

                            mMessageQueue.Enqueue(operation.StatusText + ConfigLoader.GetInstance().TranslateMessage("USER_RemainingTime") + (operation.TimeOut - Seconds) + ConfigLoader.GetInstance().TranslateMessage("USER_RemainingTimeRemaining"), MessageKind.Status);
                        }
                        Thread.Sleep(250);
                    }
                }
            }

            // The Status copy updates the display; the Result copy becomes the last status text.
            mMessageQueue.Enqueue((Results) ? operation.PassText : operation.GetFailText(FailCode), MessageKind.Status);
            mMessageQueue.Enqueue((Results) ? operation.PassText : operation.GetFailText(FailCode), MessageKind.Result);

            return (Results);
        }

        /// <summary>
        /// Run test operation for comparing.
        /// </summary>
        /// <param name="step">The test step.</param>
        /// <param name="value">The value read from the ECM.</param>
        /// <returns></returns>
        private bool CompareTest(ECMTestStep step, double value)
        {
            bool result = false;
            try
            {
                // A non-numeric ParaValue throws, and the catch turns that into false.
                double limit = double.Parse(step.ParaValue, CultureInfo.InvariantCulture);

                switch (step.Compare)
                {
                    case CompareType.GreaterThan:
                        result = (value > limit);
                        break;
                    case CompareType.Equal:
                        // Equality allows a tolerance of 0.001. For example, 2.0004 against a
                        // limit of 2 is equal, while 2.002 is not.
                        result = (Math.Abs(value - limit) < 0.001); 
                        break;
                    case CompareType.LessThan:
                        result = (value < limit);
                        break;
                    case CompareType.NotEqual:
                        // NotEqual holds where Equal does not, for a difference of 0.001 or more.
                        result = (Math.Abs(value - limit)  >= 0.001);
                        break;
                    // An unknown compare type leaves the result false.
                    default:
                        break;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Run the background process for async operations
        /// </summary>
        /// <param name="data">The data.</param>
        private void RunProcessAsync(object data)
        {
            //This allows for routines to run async or wait for the return value
            int Results = RunProcess(data);

            if (Results != 0)
            {
                mExecutingTests = false;

                if (mAsyncOperation != null)
                {
                    mMessageQueue.Enqueue(mAsyncOperation.GetFailText(Results), MessageKind.Error);
                    mAsyncOperation = null;
                }
            }
            else
            {
                if (mAsyncOperation != null)
                {
                    mMessageQueue.Enqueue(mAsyncOperation.PassText, MessageKind.Result);
                    mMessageQueue.Enqueue(mAsyncOperation.PassText, MessageKind.Status);
                    mAsyncOperation = null;
                }
            }
        }

        /// <summary>
        /// Start an external process and wait for its result file
        /// </summary>
        /// <param name="data">Program to be started</param>
        /// <returns></returns>
        private int RunProcess(object data)
        {
            // Results stays 0 when the test was stopped before the result file appeared. An
            // exception caught below gives -1, a failed analysis.
            int Results = 0;   //Assume the process has no exit code

            try
            {
                // The launch data arrives boxed as object through the thread pool and is unboxed
                // here.
                ProgramLaunch aProcess = (ProgramLaunch)data;

                using (Process myProcess = new Process())
                {
                    myProcess.StartInfo.FileName = aProcess.FileName;
                    myProcess.StartInfo.Arguments = aProcess.Arguments;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // UseShellExecute is false, so FileName must name an executable directly.
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.Start();

                    // The priority can only be set after Start, once the process exists.
                    myProcess.PriorityClass = ProcessPriorityClass.High;

                    string ResultPath = ConfigLoader.GetSecondaryDataRoot() + Definitions.EDMName + mOutputDataFileName;
                    // The capture path replaces the last four characters of the result path with
                    // ResultExtension. For example, data.abc becomes data followed by that
                    // extension.
                    string CapturePath = ResultPath.Remove(ResultPath.Length - 4) + Definitions.ResultExtension;

                    // The wait has no time limit. It ends only when the capture file appears or
                    // mExecutingTests is cleared.
                    while (!(File.Exists(CapturePath)) && mExecutingTests)
                    {
                        Thread.Sleep(100);
                    }

                    if (mExecutingTests)
                    {
                        //Wait for everything to finish up
                        Thread.Sleep(500);

                        // Only the first line is used. ScriptFilesNotFound gives -1 and
                        // ScriptFilesFinished keeps 0; any other text is parsed as the exit code,
                        // and a non-numeric line throws and gives -1.
                        string FirstLine = File.ReadAllLines(CapturePath)[0];
                        if (FirstLine.Contains(Definitions.ScriptFilesNotFound))
                        {
                            // no script available
                            mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_NoScript"), MessageKind.Operation);
                            Results = -1;
                        }
                        else if (!FirstLine.Contains(Definitions.ScriptFilesFinished))
                        {
                            Results = int.Parse(FirstLine, CultureInfo.InvariantCulture);
                        }

                        File.Delete(CapturePath);
                    }

                    // The trimmed data copy is deleted even when the test was stopped before the
                    // result arrived.
                    File.Delete(ResultPath);
                }
            }
            catch (Exception ex)
            {
                SendEvent(this, new EventArgs(EventDefinition.DebugMessage)
                {
                    EventDescription = "EM_ExecuteDIAG",
                    ObjectPara = ex,
                    Source = OptionState.None
                });
                Results = -1;
            }

            return (Results);
        }

        /// <summary>
        /// communicate the Status changes to GUI
        /// </summary>
        /// <param name="aMessage"> message to be updated to GUI</param>
        /// <param name="sendOperationMessage"> also send the message as operation message</param>
        internal void SetTestStatus(string aMessage, bool sendOperationMessage)
        {
            // The model's TestStatus feeds the status binding. The event is raised only for
            // operation messages that have a subscriber.
            mDiagnosticTest.TestStatus = aMessage;

            if (SendEvent != null)
            {
                if (sendOperationMessage)
                {
                    mOperationMessage.StringPara = aMessage;
                    SendEvent(this, mOperationMessage);
                }
            }
        }

        #endregion

        /// <summary>
        /// Enable start button only for the test options where user already selected
        /// </summary>
        private void comboOptionSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The button is enabled once a non-blank option is chosen and is never disabled again
            // here.
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null && !string.IsNullOrEmpty(comboBox.SelectedItem.ToString().Trim()))
            {
                btnStart.IsEnabled = true;
            }
        }


        #region Event Handlers

        /// <summary>
        /// Button start handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // The print button shares this handler and only asks the owner to print the status
            // log.
            if (sender!=null && sender.Equals(btnPrint))
            {
                SendEvent(this, new EventArgs(EventDefinition.PrintStatusLog));
                return;
            }

            // start button is pressed
            if (btnStart.Content.ToString() == "BTN_Start")
            {
                // check if the connection to ecm is active
                if (!DataLinkAccess.DataLinkAccess.Instance.IsConnected)
                {
                    ShowMessage(ConfigLoader.GetInstance().TranslateMessage("USER_DataLinkNotConnected"), "");
                    return;
                }
                else if(!mDiagnosticTest.TestSupportProduct(ConfigLoader.GetInstance().GetConfigFilePath()))
                {
                    ShowMessage(ConfigLoader.GetInstance().TranslateMessage("USER_DataLinkWrongDevice"), "");
                    return;
                }
                else
                {
                    // Answering No cancels the start, leaving mExecutingTests and the button
                    // unchanged.
                    if (MessageBox.Show(mDiagnosticTest.TestWarning, mDiagnosticTest.TestName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    {
                        return;
                    }

                    if (mDiagnosticTest.FaultCodeList.Length > 0)
                    {
                        FaultCodeModel.Instance.FaultCodesToWatch = mDiagnosticTest.FaultCodeList;
                    }

                    // The test thread sees this within 500 ms and starts the run if the data link
                    // is connected.
                    mExecutingTests = true;
                    btnStart.Content = "BTN_Stop";
                }

            }
            else if (btnStart.Content.ToString() == "BTN_Restart" || 
                     mDiagnosticTest.CurrentState == TestState.None)
            {
                mExecutingTests = false;
                btnStart.Content = "BTN_Start";
                btnStart.IsEnabled = true;
            }
            else if (btnStart.Content.ToString() == "BTN_Stop")
            {
                // The test thread runs Abort next. The button stays disabled until RunTestAbort's
                // UpdateStatus resets it, and the abort text becomes the run's last error.
                mDiagnosticTest.CurrentState = TestState.Abort;
                mExecutingTests = false;
                btnStart.Content = "BTN_Restart";
                btnStart.IsEnabled = false;
                mMessageQueue.Enqueue(ConfigLoader.GetInstance().TranslateMessage("USER_OperationAbort"), MessageKind.Error);
            }
        }
        #endregion
    }
}
