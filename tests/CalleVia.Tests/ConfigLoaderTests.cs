/*
 * Checks what ConfigLoader reads from the configuration files shipped beside the tests. This
 * covers the products, the calibration file for each phase, the licence server, and the test
 * models with their steps, preconditions and monitors. It also checks that a failed reload keeps
 * the data of the last good load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CalleVia.DataModel;
using TestConfigLoader;
using Xunit;

namespace CalleVia.Tests
{
    public class ConfigLoaderTests
    {
        private static readonly ConfigLoader Loader = ConfigLoader.GetInstance();

        private static SELVENIXTestModel Test(string id)
        {
            return Loader.GetTestModels().Single(t => t.TestID == id);
        }

        [Fact]
        public void TheShippedFilesYieldProductsTestsAndTheLicenceServer()
        {
            Assert.True(TestSupport.LoadConfiguration());

            Assert.Equal(new[] { "ECM-A100", "ECM-B200" }, Loader.GetProductIds());
            Assert.Equal("A100_Phase2.cbf", Loader.GetConfigFileForPhase("ECM-A100", 2));
            // A product with no file for a phase gives an empty string, not null.
            Assert.Equal("", Loader.GetConfigFileForPhase("ECM-B200", 2));
            // GetSystemConfig is not public, so it is reached by reflection to check a product's
            // ECM code.
            SystemConfig config = (SystemConfig)typeof(ConfigLoader).GetMethod("GetSystemConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Loader, null);
            Assert.Contains("MC14", config.ProductID["ECM-B200"].ECMCode);
            Assert.Equal("http://localhost:27080/", Loader.GetLicenseServerLocation());

            SELVENIXTestModel cutout = Test("InjectorCutout");
            Assert.Equal("Injector Cutout Test", cutout.TestName);
            Assert.Equal("Injector Cutout", cutout.ButtonText);
            Assert.Equal(new[] { 1234, 2345 }, cutout.FaultCodeList);
            Assert.Equal(new[] { "Engine Speed", "Coolant Temperature" }, cutout.MonitorParaList.Select(p => p.ParaName));
            Assert.Equal(new[] { TestStepOperation.Write, TestStepOperation.Wait, TestStepOperation.Compare }, cutout.OperationList.Select(s => s.Operation));
            Assert.Equal("Cutting out injector 1...", cutout.OperationList[0].StatusText);
            Assert.Equal(CompareType.GreaterThan, cutout.OperationList[2].Compare);
            Assert.Equal(new[] { true, false }, cutout.PreconditionParaList.Select(p => p.CheckContinuously));
            // GetFailText picks the text for the value read, and 2 gives the reverse-gear message.
            Assert.Equal("Put the gear in neutral: it is in reverse.", cutout.PreconditionParaList[1].GetFailText(2));
            // The EDM output prefix still holds the PACNID placeholder, which is replaced by the
            // engine data ID, and it lies in the data folder.
            Assert.EndsWith("\\data\\InjectorCutout_PACNID", cutout.EdmOutputFilePrefix);

            SELVENIXTestModel balance = Test("CylinderBalance");
            Assert.Equal(new[] { "Cylinder 1", "Cylinder 2" }, balance.DropDownList);
            Assert.Equal(new[] { TestStepOperation.Execute, TestStepOperation.Compare }, balance.OperationList.Select(s => s.Operation));
            Assert.Single(balance.PreconditionParaList);
            Assert.False(balance.TestSupportProduct("ECM-B200"));
        }

        [Fact]
        public void AFailingLoaderMakesTheLoadFalseAndKeepsWhatLoadedBefore()
        {
            Assert.True(TestSupport.LoadConfiguration());
            int tests = Loader.GetTestModels().Count;
            // The temporary folder holds only three of the configuration files, and
            // TestSequence.dat is left out so the first load fails.
            string folder = Path.Combine(Path.GetTempPath(), "callevia-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "ErrorCode.dat", "ProductName.dat", "availableECM.xml" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            try
            {
                Directory.SetCurrentDirectory(folder);
                Assert.False(Loader.LoadConfiguration());

                // A TestSequence.dat that is not XML makes the second load fail on parsing
                // instead.
                File.Copy(TestSupport.TestDataPath("NotXml.dat"), "TestSequence.dat");
                Assert.False(Loader.LoadConfiguration());
            }
            finally
            {
                // The working directory is set back so that loads in other tests still find the
                // shipped files.
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            }

            // Both failed loads left the test models, the phase files and the message translations
            // of the earlier good load in place.
            Assert.Equal(tests, Loader.GetTestModels().Count);
            Assert.Equal("A100_Phase1.cbf", Loader.GetConfigFileForPhase("ECM-A100", 1));
            Assert.Equal("Connected to the ECM.", Loader.TranslateMessage("wei45ukfb"));
        }
    }
}
