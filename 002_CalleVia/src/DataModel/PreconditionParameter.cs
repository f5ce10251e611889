/*
 * Builds a precondition step from an XML element's attributes: the parameter name, comparison,
 * expected value, type, fail texts, translated pass text and a continuous-check flag.
 * SelvenixTextElement pairs a text string with a table index that defaults to 0.
 */
namespace CalleVia.DataModel
{
    using System.Globalization;
    using System.Xml;
    using TestConfigLoader;

    public class PreconditionParameter : ECMTestStep
    {
        private CompareType logicalTest;
        private readonly bool checkContinuously;
        public CompareType LogicalTest
        {
            get { return this.logicalTest; }
            set { this.logicalTest = value; }
        }
        public bool CheckContinuously
        {
            get { return this.checkContinuously; }
        }

        public PreconditionParameter(XmlNode xNode)
        {
            // A node without attributes leaves every field at its default; otherwise each named
            // attribute must exist, since a missing one yields null and the Value read throws.
            if (xNode.Attributes != null)
            {
                this.ParaName = xNode.Attributes["Para"].Value;
                this.logicalTest = ParseCompareType(xNode.Attributes["Test"].Value);
                this.ParaValue = xNode.Attributes["TestValue"].Value;
                this.ParaType = ParseParameterType(xNode.Attributes["Type"].Value);
                foreach (SelvenixTextElement element in ParseTextElements(xNode.Attributes["FailText"].Value))
                {
                    this.AddFailText(element);
                }
                this.PassText = ConfigLoader.GetInstance().TranslateMessage(xNode.Attributes["PassText"].Value);
                // Only the integer 1 turns continuous checking on, so "0" or "2" leave it off;
                // non-numeric text throws a FormatException.
                this.checkContinuously = (int.Parse(xNode.Attributes["CheckContinuous"].Value, CultureInfo.InvariantCulture) == 1);
            }
        }

        /// <summary>
        /// Because checkContinuously is readonly, a step made this way always has it false.
        /// </summary>
        public PreconditionParameter()
        {
        }
    }

    public class SelvenixTextElement
    {
        public readonly string textString;
        public readonly int tableIndex;

        public SelvenixTextElement(string tString, int index = 0)
        {
            this.textString = tString;
            this.tableIndex = index;
        }
    }
}
