/*
 * Drives the DataLinkAccess singleton against an ECM written as text lines, which the adapter
 * reads when a connection opens. The tests list the adapter, connect and identify the product,
 * read and write parameters, and check preconditions. They also check the failures on a missing
 * ECM file or a missing parameter, and record EDM data to a file. The link and the collected
 * events are shared, so each test reconnects through TestSupport before it acts.
 */
using System;
using System.IO;
using System.Linq;
using CalleVia.DataModel;
using Options;
using TestConfigLoader;
using Xunit;
using Link = CalleVia.DataLinkAccess.DataLinkAccess;

namespace CalleVia.Tests
{
    public class DataLinkAccessTests
    {
        /// <summary>
        /// Each line gives a parameter as name=type letter:value, and Product Key 2 selects the
        /// phase 2 calibration file.
        /// </summary>
        private static readonly string[] Ecm =
        {
            "Product Identification=s:PN ECM-A100 rev 3",
            "Product Key=i:2",
            "Marketing Name=s:A100 Heavy Duty",
            "Engine Speed=f:812.5",
            "Coolant Temperature=f:85",
            "Gear Position=d:0",
            "Injector 1 Cutout=f:0",
            "Fuel Trim=i:-5",
        };

        private static SELVENIXTestModel Cutout()
        {
            return ConfigLoader.GetInstance().GetTestModels().Single(t => t.TestID == "InjectorCutout");
        }

        /// <summary>
        /// Reads a parameter by name as a float and returns the value, which the link gives back as
        /// text.
        /// </summary>
        private static string ReadFloat(Link link, string name)
        {
            object value = null;
            Assert.True(link.ReadParameter(name, ECMParameterType.Float, ref value));
            return (string)value;
        }

        [Fact]
        public void GetDeviceListListsTheAdapter()
        {
            TestSupport.LoadConfiguration();
            Link.Instance.GetDeviceList();

            Assert.StartsWith("Simulated data link adapter", Assert.Single(Link.Instance.InstalledDevicesList));
        }

        [Fact]
        public void ConnectFindsTheProductItsCalibrationAndMarketingName()
        {
            Link link = TestSupport.Connect(Ecm);
            ConfigLoader loader = ConfigLoader.GetInstance();

            object productId = null;
            Assert.True(link.ReadParameter("Product Identification", ECMParameterType.String, ref productId));
            // The product is the first configured ID found inside the identification string, so
            // ECM-A100 is found within 'PN ECM-A100 rev 3'.
            string product = loader.GetProductIds().First(id => productId.ToString().IndexOf(id, StringComparison.Ordinal) != -1);
            Assert.Equal("ECM-A100", product);
            object productKey = null;
            Assert.True(link.ReadParameter("Product Key", ECMParameterType.Byte, ref productKey));
            // Read as a byte, the key comes back boxed as a byte, not as text.
            Assert.Equal((byte)2, productKey);
            Assert.Equal("A100_Phase2.cbf", loader.GetConfigFileForPhase(product, Convert.ToInt32(productKey)));
            // The marketing name may carry trailing NUL padding, so it is trimmed before the
            // comparison.
            Assert.Equal("A100 Heavy Duty", link.MarketingName.Trim('\0'));

            Assert.True(link.DisconnectDataLink());
            Assert.False(link.IsConnected);
        }

        [Fact]
        public void ConnectWithoutAnEcmFailsWithADebugMessage()
        {
            // A path with no file makes the open fail, and since Reopen clears the events just
            // before opening, the single event left is the open's debug message.
            Assert.False(TestSupport.Reopen(Path.Combine(Path.GetTempPath(), "no-such-ecm.txt")));
            EventArgs message = Assert.Single(TestSupport.Events);
            Assert.Equal(EventDefinition.DebugMessage, message.EventType);
            Assert.Equal(OptionState.DataLinkAccess, message.Source);
            Assert.Contains("cannot be read", message.EventDescription);
        }

        [Fact]
        public void TheParameterMonitorReadsItsParameters()
        {
            Link link = TestSupport.Connect(Ecm);
            ECMParameter speed = Cutout().MonitorParaList[0];

            Assert.True(link.ReadParameter(ref speed));
            Assert.Equal("812.5", speed.ParaValue);
        }

        [Fact]
        public void EveryReadGivesASignedIntAndAStringWithoutItsPadding()
        {
            Link link = TestSupport.Connect(Ecm);
            ECMParameter monitored = new ECMParameter { ParaName = "Fuel Trim", ParaType = ECMParameterType.Int };
            ECMTestStep saved = new ECMTestStep { ParaName = "Fuel Trim", ParaType = ECMParameterType.Int };
            ECMTestStep text = new ECMTestStep { ParaName = "Marketing Name", ParaType = ECMParameterType.String };
            object value = null;
            object name = null;

            Assert.True(link.ReadParameter(ref monitored));
            Assert.True(link.ReadParameter(ref saved));
            Assert.True(link.ReadParameter(ref text));
            Assert.True(link.ReadParameter("Fuel Trim", ECMParameterType.Int, ref value));
            Assert.True(link.ReadParameter("Marketing Name", ECMParameterType.String, ref name));
            // All three read paths give the negative int as signed text, -5, and give strings
            // without padding.
            Assert.Equal(new object[] { "-5", "-5", "-5" }, new object[] { monitored.ParaValue, saved.ParaValue, value });
            Assert.Equal(new object[] { "A100 Heavy Duty", "A100 Heavy Duty" }, new object[] { text.ParaValue, name });
        }

        [Fact]
        public void ReadingAParameterTheEcmLacksDisconnects()
        {
            Link link = TestSupport.Connect(Ecm);
            ECMParameter missing = new ECMParameter { ParaName = "Rail Pressure", ParaType = ECMParameterType.Float };

            // A parameter the ECM lacks fails the read, raises a Disconnect event and closes the
            // link.
            Assert.False(link.ReadParameter(ref missing));
            Assert.Contains(TestSupport.Events, e => e.EventType == EventDefinition.Disconnect);
            Assert.False(link.IsConnected);
        }

        [Fact]
        public void AWriteStepIsRestoredToTheValueSavedBeforeIt()
        {
            Link link = TestSupport.Connect(Ecm);
            ECMTestStep write = Cutout().OperationList.First(s => s.Operation == TestStepOperation.Write);

            // Reading the write step first stores the current value, 0, which the restore later
            // puts back.
            Assert.True(link.ReadParameter(ref write));
            // With false the step's own value is written and the cutout reads 1, while with true
            // the stored 0 comes back.
            Assert.True(link.WriteParameter(write, false));
            Assert.Equal("1", ReadFloat(link, "Injector 1 Cutout"));
            Assert.True(link.WriteParameter(write, true));
            Assert.Equal("0", ReadFloat(link, "Injector 1 Cutout"));
        }

        [Fact]
        public void PreconditionsPassOrFailWithTheTextForTheValueRead()
        {
            string message = string.Empty;
            Link link = TestSupport.Connect(Ecm);
            // With gear 0 the preconditions pass and the message stays empty.
            Assert.True(link.TestPreconditionsMet(Cutout().PreconditionParaList, ref message, true));
            Assert.Equal(string.Empty, message);

            link = TestSupport.Connect(Ecm.Select(line => line.Replace("Gear Position=d:0", "Gear Position=d:2")).ToArray());
            // With gear 2 the check passes when the last argument is false and fails when it is
            // true, and the message is then the fail text for value 2.
            Assert.True(link.TestPreconditionsMet(Cutout().PreconditionParaList, ref message, false));
            Assert.False(link.TestPreconditionsMet(Cutout().PreconditionParaList, ref message, true));
            Assert.Equal("Put the gear in neutral: it is in reverse.", message);
        }

        [Fact]
        public void EdmRecordingWritesItsLogFile()
        {
            Link link = TestSupport.Connect(Ecm);
            // The folder of the log is a new name that is not created here.
            string log = Path.Combine(Path.GetTempPath(), "callevia-edm-" + Guid.NewGuid().ToString("N"), "run.xml");

            // The file is expected to hold a header of the parameter names followed by exactly two
            // rows of 812.5,85.
            Assert.True(link.StartEDMEvent(Cutout().EDMParaList, log));
            link.StopEDMEvent();
            Assert.Equal(new[] { "Engine Speed,Coolant Temperature", "812.5,85", "812.5,85" }, File.ReadAllLines(log));
        }
    }
}
