namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This enumeration specifies the types of the files kept on the tuner.
    /// </summary>
    public enum DataFileType
    {
        /// <summary>
        /// Calibration file (.tun).
        /// </summary>
        TunFile,

        /// <summary>
        /// Two-port S-parameter file (.s2p).
        /// </summary>
        S2PFile,

        /// <summary>
        /// One-port S-parameter file (.s1p).
        /// </summary>
        S1PFile
    }
}
