/*
 * Holds the state of one test for a bound view: names and texts, progress, current state,
 * supported products and the test's steps. AddStep sorts each incoming parameter into the
 * precondition, monitor or operation list, and SetFaultCodeList fills the fault codes from text.
 * Most setters raise PropertyChanged, but TestID, ProductSupported and EdmOutputFilePrefix do not,
 * so views bound to them miss later changes. TestSupportProduct both answers a product query and
 * stores the answer in TestSupported.
 */
namespace CalleVia.DataModel
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;

	public class SELVENIXTestModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        ///     Data Class constructor
        /// </summary>
        public SELVENIXTestModel()
        {
            // All collections start empty so AddStep, SetFaultCodeList and TestSupportProduct work
            // on a fresh instance without null checks.
            this.ProductSupported = new string[] { };
            this.operationList = new List<ECMTestStep>();
            this.monitorParaList = new ObservableCollection<ECMTestStep>();
            this.preconditionParaList = new List<PreconditionParameter>();
            this.dropDownList = new ObservableCollection<String>();
            this.faultCodeList = new List<int>();
            this.TestSupported = false;
        }

        private string testName;
        public string TestName
        {
            get { return testName; }
            set { testName = value; NotifyPropertyChanged("TestName"); }
        }

        /// <summary>
        /// Must not be null when TestSupportProduct runs, since Any throws on a null source.
        /// </summary>
        public string[] ProductSupported { get; set; }

        private string testDescription;
        public string TestDescription
        {
            get { return testDescription; }
            set { testDescription = value; NotifyPropertyChanged("TestDescription"); }
        }

        private string testStatus;

        public string TestStatus
        {
            get { return testStatus; }
            set { testStatus = value; NotifyPropertyChanged("TestStatus"); }
        }

        private int testStep;
        public int TestStep
        {
            get { return testStep; }
            set { testStep = value; NotifyPropertyChanged("TestStep"); }
        }

        private TestState currentState;
        public TestState CurrentState
        {
            get { return currentState; }
            set { currentState = value; NotifyPropertyChanged("CurrentState"); }
        }

        private string testInstruction;
        public string TestInstruction
        {
            get { return testInstruction; }
            set { testInstruction = value; NotifyPropertyChanged("TestInstruction"); }
        }

        private string testWarning;
        public string TestWarning
        {
            get { return testWarning; }
            set { testWarning = value; NotifyPropertyChanged("TestWarning"); }
        }

        private string buttonText;
        public string ButtonText
        {
            get { return buttonText; }
            set { buttonText = value; NotifyPropertyChanged("ButtonText"); }
        }

        private ObservableCollection<string> dropDownList;
        public ObservableCollection<String> DropDownList
        {
            get { return dropDownList; }
            set { dropDownList = value; NotifyPropertyChanged("DropDownList"); }
        }

        private string testID;
        public string TestID
        {
            get { return testID; }
            set { testID = value; }
        }

        /// <summary>
        /// An ObservableCollection, so monitor steps added by AddStep reach bound views; replacing
        /// the whole collection is announced separately by the setter.
        /// </summary>
        private ObservableCollection<ECMTestStep> monitorParaList;
        public ObservableCollection<ECMTestStep> MonitorParaList
        {
            get { return this.monitorParaList; }
            set { this.monitorParaList = value; NotifyPropertyChanged("MonitorParaList"); }
        }

        private string[] edmParaList = new string[] { };
        public string[] EDMParaList
        {
            get { return this.edmParaList; }
            set { this.edmParaList = value; NotifyPropertyChanged("EDMParaList"); }
        }

        private readonly List<int> faultCodeList;
        public int[] FaultCodeList
        {
            // Returns a new array copy on each read, so callers cannot alter the stored codes;
            // only SetFaultCodeList adds to them.
            get { return this.faultCodeList.ToArray(); }
        }

        //Set fault code list from a comma separated string
        public void SetFaultCodeList(string listOfFaultCodes)
        {
            // Appends without clearing, so a second call adds to the existing codes, duplicates
            // included. For "12, 34 ,56" the trimmed parts give 12, 34 and 56; an empty string or
            // "1,,2" has an empty part and int.Parse throws, leaving the codes before it already
            // added.
            string[] faultCodes = listOfFaultCodes.Split(',');
            foreach (string faultCode in faultCodes)
            {
                this.faultCodeList.Add(int.Parse(faultCode.Trim(),CultureInfo.InvariantCulture));
            }
        }

        public void AddStep(ECMParameter step)
        {
            // PreconditionParameter derives from ECMTestStep, so it must be tested first or
            // preconditions would land in the monitor or operation list. Null and any parameter
            // that is not an ECMTestStep are dropped silently.
            if (step is PreconditionParameter)
            {
                this.preconditionParaList.Add(step as PreconditionParameter);
            }
            else if (step is ECMTestStep)
            {
                // The Operation value alone decides the list: None goes to the observable monitor
                // list that views see, any other value to the plain operation list, which raises
                // no change events.
                if ((step as ECMTestStep).Operation == TestStepOperation.None)
                {
                    this.monitorParaList.Add(step as ECMTestStep);
                }
                else
                {
                    this.operationList.Add(step as ECMTestStep);   
                }
            }
        }

        private readonly List<ECMTestStep> operationList;
        /// <summary>
        /// Hands out the live list, so a caller's changes alter the model directly and raise no
        /// notification.
        /// </summary>
        public List<ECMTestStep> OperationList
        {
            get { return this.operationList; }
        }

        private readonly List<PreconditionParameter> preconditionParaList;
        public List<PreconditionParameter> PreconditionParaList
        {
            get { return this.preconditionParaList; }
        }

        private int maxProgressBar;
        public int MaxProgressBar
        {
            get { return maxProgressBar; }
            set { maxProgressBar = value; NotifyPropertyChanged("MaxProgressBar"); }
        }

        private string edmFilePrefix;
        public string EdmOutputFilePrefix
        {
            get { return edmFilePrefix; }
            set { edmFilePrefix = value; }
        }

        /// <summary>
        /// See if specified product is supported by this test
        /// </summary>
        /// <param name="prod"></param>
        /// <returns></returns>
        public bool TestSupportProduct(string prod)
        {
            // Matching is exact and case-sensitive; an empty ProductSupported gives false. Each
            // call overwrites TestSupported and raises its change event, even when the value is
            // unchanged.
            TestSupported = this.ProductSupported.Any(item => item == prod);
            return TestSupported;
        }

        private bool testSupported;
        public bool TestSupported
        {
            get { return testSupported; }
            set { testSupported = value; NotifyPropertyChanged("TestSupported"); }
        }
    }
}
