namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This class holds one calibration of a calibration (.tun) file.
    /// </summary>
    public class Calibration
    {
        /// <summary>
        /// Gets and sets the index of the calibration in the file, starting from 0.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets and sets the calibrated frequency in GHz.
        /// </summary>
        public double Frequency { get; set; }

        /// <summary>
        /// Gets and sets the number of calibration points.
        /// </summary>
        public int NumberOfCalibrationPoints { get; set; }
    }
}
