/*
 * Keeps one fault entry (code, count and status) as a bindable object whose setters each raise
 * PropertyChanged. The status is stored as an int, 0 for cleared and 1 for anything else, and read
 * back as the string "ClearFault" or "NewFault". IsFaultCodeChanged compares another entry's count
 * and status, and SetFaultCode copies all three values through the setters so listeners hear every
 * change.
 */
namespace CalleVia.DataModel
{
	using System.ComponentModel;

    public class FaultCodeInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private int faultCode;
        private int faultCount;
        private int faultStatus;

        public int FaultCode
        {
            get { return this.faultCode; }
            set
            {
                this.faultCode = value;
                this.NotifyPropertyChanged("FaultCode");
            }
        }

        public int FaultCount
        {
            get { return this.faultCount; }
            set
            {
                this.faultCount = value;
                this.NotifyPropertyChanged("FaultCount");
            }
        }

        public string FaultStatus
        {
            get { return (this.faultStatus == 0) ? "ClearFault" : "NewFault"; }
            set
            {
                // Only an exact, case-sensitive "ClearFault" gives 0; "clearfault", null or any
                // other text gives 1 and reads back as "NewFault".
                this.faultStatus = (string.CompareOrdinal(value, "ClearFault") == 0) ? 0 : 1;
                this.NotifyPropertyChanged("FaultStatus");
            }
        }

        public FaultCodeInfo(int fCode, int fCount, int fStatus)
        {
            this.FaultCode = fCode;
            this.FaultCount = fCount;
            // Any nonzero fStatus, such as 2 or -1, becomes "NewFault" and is stored as 1.
            this.FaultStatus = (fStatus == 0) ? "ClearFault" : "NewFault";
        }

        public bool IsFaultCodeChanged(FaultCodeInfo fc)
        {
            // The fault code itself is not compared; only count and status decide whether the
            // entry changed.
            return (this.faultCount != fc.FaultCount || this.faultStatus != fc.faultStatus);
        }

        public void SetFaultCode(FaultCodeInfo fc)
        {
            this.FaultCode = fc.FaultCode;
            this.FaultCount = fc.FaultCount;
            this.FaultStatus = fc.FaultStatus;
        }
    }
}
