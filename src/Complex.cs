namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This class holds a complex value, such as a reflection coefficient or an S-parameter.
    /// </summary>
    public class Complex
    {
        /// <summary>
        /// Gets and sets the real part.
        /// </summary>
        public double Real { get; set; }

        /// <summary>
        /// Gets and sets the imaginary part.
        /// </summary>
        public double Imaginary { get; set; }
    }
}
