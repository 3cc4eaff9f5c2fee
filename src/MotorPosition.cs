namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This class holds the position of one tuner motor.
    /// </summary>
    public class MotorPosition
    {
        /// <summary>
        /// Gets and sets the axis number. First axis = 1 and so on.
        /// </summary>
        public short Axis { get; set; }

        /// <summary>
        /// Gets and sets the position of the axis in its current coordinate system.
        /// </summary>
        public int Position { get; set; }
    }
}
