/*
 * Holds one product's data as filled in by the config loader: its calibration phases in document
 * order and its ECM code strings. Both lists start empty and have private setters, so callers add
 * to the existing lists in place.
 */
using System.Collections.Generic;

namespace CalleVia
{
    public class ProductIDInfo
    {
        private List<CalibrationPhase> calibration;

        private List<string> ecmCode;

        public List<CalibrationPhase> Calibration
        {
            get
            {
                return calibration;
            }
            private set
            {
                calibration = value;
            }
        }

        public List<string> ECMCode
        {
            get
            {
                return ecmCode;
            }
            private set
            {
                ecmCode = value;
            }
        }

        public ProductIDInfo()
        {
            ECMCode = new List<string>();
            Calibration = new List<CalibrationPhase>();
        }
    }
}
