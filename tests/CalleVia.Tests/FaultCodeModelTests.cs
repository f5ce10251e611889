/*
 * Checks FaultCodeModel.UpdateFaults against ECM fault lines of code, count and flag. Existing
 * items are updated in place and the list stays in code order. A violation is raised only for a
 * watched code whose flag is 1.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CalleVia.DataModel;
using CalleVia.GUILayer;
using Xunit;

namespace CalleVia.Tests
{
    public class FaultCodeModelTests
    {
        private static FaultCodeModel Poll(params string[] ecmLines)
        {
            TestSupport.Connect(ecmLines);
            FaultCodeModel.Instance.UpdateFaults();
            return FaultCodeModel.Instance;
        }

        [Fact]
        public void UpdateFaultsInsertsUpdatesInPlaceAndKeepsTheListOrdered()
        {
            // The model is a singleton, so each test starts from an empty list.
            FaultCodeModel.Instance.FaultCodeList = new ObservableCollection<FaultCodeInfo>();
            FaultCodeModel model = Poll("fault=100,1,0", "fault=200,3,1");
            Assert.Equal(new[] { 100, 200 }, model.FaultCodeList.Select(f => f.FaultCode));
            FaultCodeInfo cleared = model.FaultCodeList[0];

            model = Poll("fault=100,4,0", "fault=200,3,1", "fault=300,1,1");
            // The same object for code 100 is kept and its count is updated to 4 rather than
            // replaced.
            Assert.Same(cleared, model.FaultCodeList.Single(f => f.FaultCode == 100));
            Assert.Equal(4, cleared.FaultCount);
            // A flag of 0 gives ClearFault and a flag of 1 gives NewFault, and code 300 is added
            // after 200.
            Assert.Equal(new[] { "ClearFault", "NewFault", "NewFault" }, model.FaultCodeList.Select(f => f.FaultStatus));
        }

        [Fact]
        public void OnlyAnActiveWatchedFaultIsAViolation()
        {
            FaultCodeModel.Instance.FaultCodeList = new ObservableCollection<FaultCodeInfo>();
            FaultCodeModel.Instance.FaultCodesToWatch = new[] { 1234 };
            // A watched code with flag 0 and an unwatched code with flag 1 are both ignored.
            Assert.False(Poll("fault=1234,1,0", "fault=55,1,1").FaultViolation);
            Assert.True(Poll("fault=1234,2,1").FaultViolation);
        }

        [Fact]
        public void ANewWatchStartsCleanOnceTheWatchedFaultHasCleared()
        {
            FaultCodeModel.Instance.FaultCodeList = new ObservableCollection<FaultCodeInfo>();
            FaultCodeModel.Instance.FaultCodesToWatch = new[] { 1234 };
            Assert.True(Poll("fault=1234,1,1").FaultViolation);

            // Setting the watch again starts it clean, so once 1234 reads with flag 0 there is no
            // violation.
            FaultCodeModel.Instance.FaultCodesToWatch = new[] { 1234 };
            Assert.False(Poll("fault=1234,1,0").FaultViolation);
        }
    }
}
