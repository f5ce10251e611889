/*
 * Pairs a calibration phase number with a config file string, both set only by the constructor.
 */
namespace CalleVia
{
    public class CalibrationPhase
    {
        public int PhaseNumber { get; private set; }
        public string ConfigFile { get; private set; }

        /// <summary>
        /// Stores both arguments unchanged, with no checks for null, empty or negative values.
        /// </summary>
        public CalibrationPhase(int calNumber, string configFile)
        {
            PhaseNumber = calNumber;
            ConfigFile = configFile;
        }
    }
}
