/*
 * Models parameter rows and test steps read from XML configuration nodes. ECMParameter holds one
 * parameter's name, unit, description, value and type, and most of its setters raise
 * PropertyChanged so bound views refresh. Its internal Parse helpers turn the attribute texts into
 * enum values and translated text elements. ECMTestStep extends it with the control data of one
 * step. It reads an XmlNode either as a full step through SetValue or as a bare parameter
 * description, keeps fail texts keyed by table index, and precomputes the bytes to write for
 * numeric types. Steps compare and hash by ParaName alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Globalization;
using System.ComponentModel;
using TestConfigLoader;


namespace CalleVia.DataModel
{
    #region Class ECMParameter

    /// <summary>
    /// ECM Parameter
    /// </summary>
    public class ECMParameter : INotifyPropertyChanged
    {
        #region Event

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies nothing and checks the handler for null first, so raising a change with no
        /// subscribers does nothing.
        /// </summary>
        private void OnPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        public ECMParameter()
        {
            // Starts as an empty array rather than null, so readers of RestoreValue get a
            // zero-length array until something is assigned.
            RestoreValue = new Byte[] { };
        }

        #region Property
        private String paraName;
        public String ParaName
        {
            get
            { return paraName; }
            set { this.paraName = value; OnPropertyChanged("ParaName"); }
        }

        private String paraUnit;
        public String ParaUnit
        {
            get
            { return paraUnit; }
            set { this.paraUnit = value; OnPropertyChanged("ParaUnit"); }
        }

        private String paraDescription;
        public String ParaDescription
        {
            get
            { return paraDescription; }
            set { this.paraDescription = value; OnPropertyChanged("ParaDescription"); } 
        }

        #region Input Value
        private String paraValue;
        public String ParaValue
        {
            get
            {
                return paraValue;
            }
            set
            {
                this.paraValue = value; OnPropertyChanged("ParaValue"); 
            }
        }

        /// <summary>
        /// A view of ParaValue with everything from the first '.' removed, so "12.50" shows as "12"
        /// and "7" stays "7". Null or empty values are returned unchanged.
        /// </summary>
        public String DisplayParaValue
        {
            get
            {
                if (!String.IsNullOrEmpty(paraValue) && paraValue.Contains('.'))
                {
                    return paraValue.Substring(0, paraValue.IndexOf('.'));
                }
                return paraValue;
            }
            // Writes the raw text into paraValue, so a later ParaValue read returns exactly what
            // was set here, without truncation.
            set { this.paraValue = value; OnPropertyChanged("DisplayParaValue"); }
        }
        #endregion

        private Byte[] restoreValue;
        public Byte[] RestoreValue
        {
            get
            { return restoreValue; }
            set { this.restoreValue = value; OnPropertyChanged("ConvertBytes"); }
        }

        private ECMParameterType paraType;
        public ECMParameterType ParaType
        {
            get
            { return paraType; }
            set { this.paraType = value; }   
        }

        #endregion

        #region Internal Function
        internal ECMParameterType ParseParameterType(String content)
        {
            // Matches the exact attribute text, and any other text, including null, yields
            // ECMParameterType.Null rather than an exception.
            switch (content)
            {
                case "布尔": return ECMParameterType.Double;
                case "字符": return ECMParameterType.String;
                case "浮点": return ECMParameterType.Float;
                case "同步": return ECMParameterType.Snyc;
                case "异步": return ECMParameterType.Async;
                default: return ECMParameterType.Null;
            }
        }

        internal CompareType ParseCompareType(String content)
        {
            // Only the six listed texts map to comparisons. Any other text gives CompareType.None,
            // which is also the value used for steps that do not compare.
            switch (content)
            {
                case "等于": return CompareType.Equal;
                case "大于": return CompareType.GreaterThan;
                case "小于": return CompareType.LessThan;
                case "不等于": return CompareType.NotEqual;
                case "大于等于": return CompareType.GreaterEqualThan;
                case "小于等于": return CompareType.LessEqualThan;
                default: return CompareType.None;
            }
        }

        internal TestStepOperation ParseStepOperation(String content)
        {
            switch (content)
            {
                case "数据写入": return TestStepOperation.Write;
                case "命令执行": return TestStepOperation.Execute;
                case "数据比较": return TestStepOperation.Compare;
                case "数据分析": return TestStepOperation.Analyze;
                case "等待": return TestStepOperation.Wait;
                default: return TestStepOperation.None;
            }
        }

        /// <summary>
        /// Content containing "$" is a list of "index,text" entries separated by ';'. For example,
        /// "1,$a;2,$b" gives two elements with table indexes 1 and 2 and the translated texts.
        /// Content without "$" becomes one translated element with index 0.
        /// </summary>
        internal SelvenixTextElement[] ParseTextElements(String content)
        {
            List<SelvenixTextElement> eleSet = new List<SelvenixTextElement>();
            if (content.Contains("$"))
            {
                String[] eleEntrys = content.Split(';');
                String[] eleLeaves;
                foreach (String ele in eleEntrys)
                {
                    // An entry without a comma leaves eleLeaves with one item, so eleLeaves[1]
                    // throws IndexOutOfRangeException. A non-numeric index makes Int32.Parse throw
                    // FormatException.
                    eleLeaves = ele.Split(',');
                    eleSet.Add(new SelvenixTextElement(ConfigLoader.GetInstance().TranslateMessage(eleLeaves[1]),Int32.Parse(eleLeaves[0],CultureInfo.InvariantCulture)));
                }
            }
            else
            {
                eleSet.Add(new SelvenixTextElement(ConfigLoader.GetInstance().TranslateMessage(content),0));
                
            }
            return eleSet.ToArray();
          
        }
        #endregion
    }
    #endregion

    #region ECMTestStep
    /// <summary>
    /// ECM Test Step
    /// </summary>
    public class ECMTestStep : ECMParameter
    {
        #region Property
        #region Test Control
        private String passText;
        public String PassText
        {
            get
            { return passText; }
            set { this.passText = value; }
        }

        /// <summary>
        /// Created only by the parameterless constructor and by SetValue, and it must exist before
        /// AddFailText or GetFailText is called.
        /// </summary>
        private Dictionary<int,String> failText;
        public void  AddFailText(SelvenixTextElement input)
        {
           // Keeps the first text seen for each table index and silently ignores later duplicates.
           if (!failText.ContainsKey(input.tableIndex))
           {
               failText.Add(input.tableIndex,input.textString);
           }
           
        }
        /// <summary>
        /// Returns String.Empty when no fail texts exist. For an unknown index it falls back to the
        /// first value the dictionary enumerates, so a caller always gets some text once one is
        /// stored.
        /// </summary>
        public String GetFailText(int index)
        {
            if (failText.Count == 0)
            {
                return String.Empty;
            }
            if (!failText.ContainsKey(index))
            {
                return failText.Values.First();
            }
            return failText[index];
        }

        private String statusText;
        public String StatusText
        {
            get
            { return statusText; }
            set { this.statusText = value; }
        }

        private Byte[] writeValue;
        public Byte[] WriteValue
        {
            get
            { return writeValue; }
            set { this.writeValue = value; }
        }
        private int timeOut;
        public int TimeOut
        {
            get
            { return timeOut; }
            set { this.timeOut = value; }
        }
        private TestStepOperation testAct;
        public TestStepOperation Operation
        {
            get
            { return testAct; }
            set { this.testAct = value; }
        }
        private CompareType compare;
        public CompareType Compare
        {
            get
            { return compare; }
            set { this.compare = value; }
        }
        #endregion
        #endregion

        #region Internal Function
        private void SetValue(TestStepOperation act,String paraName, ECMParameterType paraType, String paraValue, 
            int timeOut, SelvenixTextElement[] failText, String passText, String statusText, CompareType comparePara)
        {

            // A fresh dictionary is made on each call, so fail texts from an earlier SetValue do
            // not carry over.
            this.failText = new Dictionary<int, String>();
            this.StatusText = statusText;
            foreach (SelvenixTextElement element in failText)
            {
                AddFailText(element);
            }
            this.passText = passText;
            this.ParaName = paraName;
            this.ParaDescription = "";
            this.ParaType = paraType;
            this.TimeOut = timeOut;
            this.testAct = act;
            // An empty or null value is stored as "0", which keeps the numeric parses below from
            // failing on missing input.
            this.ParaValue = String.IsNullOrEmpty(paraValue) ? "0" : paraValue;
            this.compare = comparePara;
            // Numeric types get their bytes now, using BitConverter in the machine's byte order.
            // For example, Float "1.5" gives 4 bytes and Double gives 8 bytes. Other types leave
            // writeValue as it was.
            if (ParaType == ECMParameterType.Double)
            {
                writeValue = BitConverter.GetBytes(Double.Parse(ParaValue, CultureInfo.InvariantCulture));
            }
            else if (ParaType == ECMParameterType.Float)
            {
                writeValue = BitConverter.GetBytes(float.Parse(ParaValue, CultureInfo.InvariantCulture));
            }

        }

        /// <summary>
        /// A node with the step attribute is read as a full test step. A node with only a
        /// description attribute is read as a parameter row with Operation None. A node with
        /// neither keeps all defaults, including a null failText.
        /// </summary>
        public ECMTestStep(XmlNode xNode)
        {
            if (xNode.Attributes != null)
            {
                var attAct =
                    xNode.Attributes["测试步骤"];
                var attPara =
                    xNode.Attributes["参数描述"];
                if (attAct != null)
                {
                    TestStepOperation act =(ParseStepOperation(xNode.Attributes["测试步骤"].Value));
                    // Every attribute named here must be present, or reading its Value throws
                    // NullReferenceException. An empty timeout becomes 0, and the comparison type
                    // is parsed only when the step operation is Compare.
                    this.SetValue(act,xNode.Attributes["参数名称"].Value,
                                            ParseParameterType(xNode.Attributes["参数数据类型"].Value),
                                            xNode.Attributes["参数值"].Value,
                                             Int32.Parse(String.IsNullOrEmpty(xNode.Attributes["超时值"].Value)? "0":
                                             xNode.Attributes["超时值"].Value,CultureInfo.InvariantCulture),
                                            ParseTextElements(xNode.Attributes["失败文本ID"].Value),
                                            ConfigLoader.GetInstance().TranslateMessage(xNode.Attributes["成功文本ID"].Value),
                                           ConfigLoader.GetInstance().TranslateMessage(xNode.Attributes["状态文本ID"].Value),
                                            (ParseStepOperation(xNode.Attributes["测试步骤"].Value) == TestStepOperation.Compare) ?
                                             ParseCompareType(xNode.Attributes["比较类型"].Value) : CompareType.None);
                }
                else if (attPara != null)
                {

                    testAct = TestStepOperation.None;             
                    ParaName = xNode.Attributes["参数名称"].Value;
                    ParaType = ParseParameterType(xNode.Attributes["参数数据类型"].Value);
                    ParaDescription = xNode.Attributes["参数描述"].Value;
                    ParaUnit = xNode.Attributes["单位"].Value;
                }
            }
        }

        public ECMTestStep()
        {
            failText = new Dictionary<int, string>();
        }

        /// <summary>
        /// Two steps are equal when their ParaName strings match ordinally, whatever their other
        /// fields hold.
        /// </summary>
        public override Boolean Equals(object obj)
        {
            if (obj == null) return false;
            ECMTestStep objAsPart = obj as ECMTestStep;
            if (objAsPart == null) return false;
            else return String.CompareOrdinal(ParaName, objAsPart.ParaName) == 0;
        }

        public Boolean Equals(ECMTestStep other)
        {
            if (other == null) return false;
            return String.CompareOrdinal(ParaName, other.ParaName) == 0;
        }

        /// <summary>
        /// Hashes the same ParaName used by Equals, so equal steps land in the same hash bucket. A
        /// null ParaName throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return ParaName.GetHashCode();
        }

        #endregion
    }
    #endregion

}
