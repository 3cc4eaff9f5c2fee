using System;
using System.Globalization;

using NationalInstruments.ReferenceDesignLibraries.TalviVo;

namespace Example
{
    /// <summary>
    /// This example opens the tuner, tunes it to a reflection coefficient and prints what the tuner reports.
    /// </summary>
    public static class Program
    {
        /// <param name="args">The VISA resource name of the tuner. Default: TCPIP0::127.0.0.1::5025::SOCKET</param>
        public static void Main(string[] args)
        {
            string resourceName = args.Length > 0 ? args[0] : "TCPIP0::127.0.0.1::5025::SOCKET";
            // Open with ID query and reset.
            using (AlsavexTunerXT tuner = new AlsavexTunerXT(resourceName, true, true))
            {
                // 1 GHz with two harmonics, and the sample calibration.
                tuner.ConfigureActiveFrequency(1.0, 2);
                tuner.ConfigureCalibrationFile("sample.tun");
                tuner.MoveTunerPerReflectionCoefficient(new Complex { Real = 0.3, Imaginary = 0.4 });

                foreach (MotorPosition motor in tuner.QueryMotorAllPositions())
                {
                    Console.WriteLine("Axis {0}: position {1}", motor.Axis, motor.Position);
                }
                Complex[] gammas = tuner.QueryReflectionCoefficientAllFrequencies();
                PhaseVswr[] phaseVswrs = tuner.QueryVswrForAllFrequencies();
                for (int i = 0; i < gammas.Length; i++)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "Harmonic {0}: reflection coefficient {1:F4}{2:+0.0000;-0.0000}j, VSWR {3:F3}, phase {4:F2} degrees",
                        i + 1, gammas[i].Real, gammas[i].Imaginary, phaseVswrs[i].Vswr, phaseVswrs[i].DegreePhase));
                }
                foreach (DataFileType fileType in Enum.GetValues<DataFileType>())
                {
                    Console.WriteLine("{0}: {1}", fileType, string.Join(", ", tuner.QueryFileList(fileType)));
                }
                bool isDriverMatched;
                string firmware = tuner.QueryFirmwareVersion(out isDriverMatched);
                Console.WriteLine("Firmware: {0}, matches the driver: {1}", firmware, isDriverMatched);
            }
        }
    }
}
