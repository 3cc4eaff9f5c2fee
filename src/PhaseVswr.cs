namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This class holds the VSWR and the phase of the load at one frequency.
    /// </summary>
    public class PhaseVswr
    {
        /// <summary>
        /// Gets and sets the voltage standing wave ratio.
        /// </summary>
        public double Vswr { get; set; }

        /// <summary>
        /// Gets and sets the phase in degrees.
        /// </summary>
        public double DegreePhase { get; set; }
    }
}
