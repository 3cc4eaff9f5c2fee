namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This class holds the four S-parameters of a two-port at one frequency.
    /// </summary>
    public class SParameters
    {
        /// <summary>
        /// Gets and sets S11, the input reflection coefficient.
        /// </summary>
        public Complex S11 { get; set; }

        /// <summary>
        /// Gets and sets S12, the reverse transmission coefficient.
        /// </summary>
        public Complex S12 { get; set; }

        /// <summary>
        /// Gets and sets S21, the forward transmission coefficient.
        /// </summary>
        public Complex S21 { get; set; }

        /// <summary>
        /// Gets and sets S22, the output reflection coefficient.
        /// </summary>
        public Complex S22 { get; set; }
    }
}
