/*
 * Runs each job of AlsavexTunerXT end to end against the tuner server. xUnit builds a new instance
 * for each test, and its constructor opens a tuner over TCP with ID query and reset. As Job01
 * shows, that reset leaves one frequency at 1 and both motors at 0. Tests set state through the
 * driver's Configure and Move calls and read it back through its Query calls. Complex values are
 * compared through AssertPolar and AssertComplex, and the fixture and back port jobs share
 * AssertTwoPortJob.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.ReferenceDesignLibraries.TalviVo;
using Xunit;

namespace AlsavexTuner.Tests
{
    /// <summary>
    /// One test a job of the driver, each on a tuner opened with ID query and reset.
    /// </summary>
    public class JobTests : StandIn
    {
        private readonly AlsavexTunerXT _tuner;

        public JobTests()
        {
            _tuner = Open();
        }

        public override void Dispose()
        {
            // Closes the tuner before the base stops the server its connection runs to; tests that
            // already disposed _tuner rely on a second Dispose doing nothing harmful.
            _tuner.Dispose();
            base.Dispose();
        }

        [Fact]
        public void Job01_OpeningResetsTheTunerAndDisposeClosesTheConnection()
        {
            // Changes both the harmonics and the positions, so the reopened tuner can show that
            // the reset undid both.
            _tuner.ConfigureActiveFrequency(2, 2);
            _tuner.MoveTunerPerVswr(3, 90);
            _tuner.Dispose();
            // The stand-in serves one connection at a time, so this one is answered only if Dispose closed the first.
            using (AlsavexTunerXT reopened = Open())
            {
                Assert.Equal(new[] { 1.0 }, reopened.QueryActiveFrequency());
                Assert.Equal(new[] { 0, 0 }, reopened.QueryMotorAllPositions().Select(motor => motor.Position));
            }
        }

        [Fact]
        public void Job01_OpensOverASerialLineAndHomesWithoutReset()
        {
            // Makes the same changes, then closes the TCP tuner so the server's only connection is
            // free for socat.
            _tuner.ConfigureActiveFrequency(2, 2);
            _tuner.MoveTunerPerVswr(3, 90);
            _tuner.Dispose();
            string link = Path.Combine(Path.GetTempPath(), "tuner-" + Guid.NewGuid().ToString("N"));
            // socat links a pseudo-terminal at a unique temporary path and bridges it to the
            // server's TCP port, so the driver reaches the same server as a serial device; socat
            // must be on the PATH.
            using (Process socat = Process.Start("socat", "pty,link=" + link + ",raw,echo=0 tcp:127.0.0.1:" + Server.Port))
            {
                try
                {
                    // Waits at most 100 × 50 ms = 5 s for the link to appear; if it never does,
                    // opening the port fails.
                    for (int i = 0; i < 100 && !File.Exists(link); i++)
                    {
                        Thread.Sleep(50);
                    }
                    // ResourceManager matches ASRL(.+)::INSTR, so the whole link path becomes the
                    // serial port name; ID query is on and reset is off.
                    using (AlsavexTunerXT tuner = new AlsavexTunerXT("ASRL" + link + "::INSTR", true, false))
                    {
                        // Without reset the motors are still homed to 0, while the frequencies 2
                        // and 4 set above survive.
                        Assert.Equal(new[] { 0, 0 }, tuner.QueryMotorAllPositions().Select(motor => motor.Position));
                        Assert.Equal(new[] { 2.0, 4.0 }, tuner.QueryActiveFrequency());
                    }
                }
                finally
                {
                    // Runs whether or not the asserts passed, so neither socat nor its link
                    // outlives the test.
                    socat.Kill();
                    socat.WaitForExit();
                }
            }
        }

        [Fact]
        public void Job02_DeviceErrorIsThrownWithItsEntryAndDrained()
        {
            // A magnitude of 1.2 lies outside the unit circle, so the tuner refuses it with -222,
            // and the exception message is exactly that entry.
            CustomTunerException error = Assert.Throws<CustomTunerException>(
                () => _tuner.MoveTunerPerReflectionCoefficient(new Complex { Real = 1.2 }));
            Assert.Equal("-222,\"Data out of range\"\n", error.Message);
            // A plain query succeeding afterwards shows the entry was not left queued to fail the
            // next call.
            Assert.Equal(2, _tuner.QueryTunerMotorsCount());
        }

        [Fact]
        public void Job03_WaitsForPendingOperations()
        {
            // Passes if the call returns without throwing.
            _tuner.WaitForOperationComplete(5);
        }

        [Fact]
        public void Job04_ClearSetupKeepsFixtureAndTerminationAndResetHomes()
        {
            _tuner.ConfigureActiveFrequency(2, 2);
            _tuner.ConfigureCalibrationFile("sample.tun");
            _tuner.ConfigureBackPort("fixture.s2p");
            _tuner.ConfigureFixture("fixture.s2p");
            _tuner.ConfigureTermination("load.s1p");
            _tuner.MoveTunerPerVswr(3, 90);
            _tuner.Abort();
            _tuner.ClearSetup();
            // ClearSetup sets the frequency back to 1 and empties the calibration and back port.
            // It keeps the fixture and termination and leaves the motors where MoveTunerPerVswr
            // put them; only ResetTuner homes them.
            Assert.Equal(new[] { 1.0 }, _tuner.QueryActiveFrequency());
            Assert.Equal(string.Empty, _tuner.QueryCurrentCalibrationFile());
            Assert.Equal(string.Empty, _tuner.QueryBackPort());
            Assert.Equal("fixture.s2p", _tuner.QueryFixture());
            Assert.Equal("load.s1p", _tuner.QueryTermination());
            Assert.Equal(new[] { 9000, 5000 }, Positions());
            _tuner.ResetTuner();
            Assert.Equal(new[] { 0, 0 }, Positions());
        }

        [Fact]
        public void Job05_HomesOneMotorOrAll()
        {
            _tuner.MoveTunerPerMotorPosition(Motors(1000, 2000));
            _tuner.InitializeTunerSpecificMotor(2);
            // Homing axis 2 alone leaves axis 1 at 1000.
            Assert.Equal(new[] { 1000, 0 }, Positions());
            _tuner.InitializeTunerAllMotors();
            Assert.Equal(new[] { 0, 0 }, Positions());
        }

        [Fact]
        public void Job06_HarmonicCountSetsFrequenciesAndReplyForm()
        {
            _tuner.ConfigureActiveFrequency(2.5, 2);
            // Two harmonics of 2.5 give 2.5 and 5.0, and the VSWR reply has one entry per active
            // frequency; the one-argument overload goes back to a single frequency.
            Assert.Equal(new[] { 2.5, 5.0 }, _tuner.QueryActiveFrequency());
            Assert.Equal(2, _tuner.QueryVswrForAllFrequencies().Length);
            _tuner.ConfigureActiveFrequency(2.5);
            Assert.Equal(new[] { 2.5 }, _tuner.QueryActiveFrequency());
            Assert.Single(_tuner.QueryVswrForAllFrequencies());
        }

        [Fact]
        public void Job07_LoadsAndReadsCalibration()
        {
            _tuner.ConfigureCalibrationFile("sample.tun");
            Assert.Equal("sample.tun", _tuner.QueryCurrentCalibrationFile());
            Calibration[] calibrations = _tuner.QueryCurrentCalibrationInfo();
            // sample.tun holds two rows, at frequencies 1 and 2 with 121 and 145 points;
            // CalibrationInfoList and the query by file name agree with it.
            Assert.Equal(new[] { 0, 1 }, calibrations.Select(calibration => calibration.Index));
            Assert.Equal(new[] { 1.0, 2.0 }, calibrations.Select(calibration => calibration.Frequency));
            Assert.Equal(new[] { 121, 145 }, calibrations.Select(calibration => calibration.NumberOfCalibrationPoints));
            Assert.Equal(calibrations.Select(calibration => calibration.Frequency), _tuner.CalibrationInfoList.Select(calibration => calibration.Frequency));
            Assert.Equal(2, _tuner.QueryCurrentCalibrationInfo("sample.tun").Length);
            // Status is 0 at the reset frequency 1, which the file covers, and 1 at 1.5, which is
            // not one of its frequencies.
            Assert.Equal(0, _tuner.QueryTunerStatus());
            _tuner.ConfigureActiveFrequency(1.5);
            Assert.Equal(1, _tuner.QueryTunerStatus());
        }

        [Fact]
        public void Job08_ConfiguresAndReadsTheFixture()
        {
            // The fixture and the back port both load the same sample file through the shared
            // helper.
            AssertTwoPortJob(_tuner.ConfigureFixture, _tuner.ConfigureFixture, _tuner.QueryFixture,
                _tuner.QueryFixtureSParametersForAllFrequencies, _tuner.QueryFixtureSParametersForSpecificFrequency);
        }

        [Fact]
        public void Job09_ConfiguresAndReadsTheBackPort()
        {
            AssertTwoPortJob(_tuner.ConfigureBackPort, _tuner.ConfigureBackPort, _tuner.QueryBackPort,
                _tuner.QueryBackPortSParametersForAllFrequencies, _tuner.QueryBackPortSParametersForSpecificFrequency);
        }

        [Fact]
        public void Job10_ConfiguresAndReadsTheTermination()
        {
            // With two harmonics, load.s1p yields 0.1∠45° at harmonic 1 and 0.15∠90° at harmonic
            // 2.
            _tuner.ConfigureActiveFrequency(1, 2);
            _tuner.ConfigureTermination("load.s1p");
            Assert.Equal("load.s1p", _tuner.QueryTermination());
            Complex[] terminations = _tuner.QueryTerminationSParametersForAllFrequencies();
            Assert.Equal(2, terminations.Length);
            AssertPolar(0.1, 45, terminations[0]);
            AssertPolar(0.15, 90, terminations[1]);
            _tuner.ConfigureTermination(2, new Complex { Real = 0.3, Imaginary = 0.4 });
            // 0.3 + 0.4j has magnitude 0.5 and angle atan2(0.4, 0.3) = 53.130102354156°, given to
            // that many places because AssertComplex compares within 1e-9.
            AssertPolar(0.5, 53.130102354156, Assert.Single(_tuner.QueryTerminationSParametersForSpecificFrequency(2)));
            // An empty name clears the termination, leaving 0∠0 at harmonic 1.
            _tuner.ConfigureTermination(string.Empty);
            Assert.Equal(string.Empty, _tuner.QueryTermination());
            AssertPolar(0, 0, Assert.Single(_tuner.QueryTerminationSParametersForSpecificFrequency(1)));
        }

        [Fact]
        public void Job11_TunesByVswrReflectionCoefficientAndPositions()
        {
            // VSWR 3 gives |Γ| = (3 − 1)/(3 + 1) = 0.5, the same magnitude as 0.3 + 0.4j, and both
            // moves leave axis 2 at 5000. Axis 1 follows the phase: 90° gives 9000 and 53.13°
            // gives 5313.
            _tuner.MoveTunerPerVswr(3, 90);
            Assert.Equal(new[] { 9000, 5000 }, Positions());
            _tuner.MoveTunerPerReflectionCoefficient(new Complex { Real = 0.3, Imaginary = 0.4 });
            Assert.Equal(new[] { 5313, 5000 }, Positions());
            _tuner.MoveTunerPerMotorPosition(Motors(18000, 2000));
            Assert.Equal(new[] { 18000, 2000 }, Positions());
        }

        [Fact]
        public void Job12_ReadsMotorPositionsAndCount()
        {
            _tuner.MoveTunerPerMotorPosition(Motors(12000, 3000));
            MotorPosition[] all = _tuner.QueryMotorAllPositions();
            // Axes come back as 1 and 2 in order, and the specific query still returns an array,
            // here of one element.
            Assert.Equal(new[] { 1, 2 }, all.Select(motor => (int)motor.Axis));
            Assert.Equal(new[] { 12000, 3000 }, all.Select(motor => motor.Position));
            MotorPosition second = Assert.Single(_tuner.QuerySpecificMotorPosition(2));
            Assert.Equal(2, second.Axis);
            Assert.Equal(3000, second.Position);
            Assert.Equal(2, _tuner.QueryTunerMotorsCount());
        }

        [Fact]
        public void Job13_ReadsVswrAndPhasePerHarmonic()
        {
            _tuner.ConfigureActiveFrequency(1, 2);
            // VSWR stays 3 at both harmonics, while the phase at harmonic 2 is twice that at
            // harmonic 1 (60° and 120°).
            _tuner.MoveTunerPerVswr(3, 60);
            PhaseVswr[] all = _tuner.QueryVswrForAllFrequencies();
            Assert.Equal(new[] { 3.0, 3.0 }, all.Select(value => value.Vswr));
            Assert.Equal(new[] { 60.0, 120.0 }, all.Select(value => value.DegreePhase));
            PhaseVswr second = Assert.Single(_tuner.QueryVswrForSpecificFrequency(2));
            Assert.Equal(3.0, second.Vswr);
            Assert.Equal(120.0, second.DegreePhase);
        }

        [Fact]
        public void Job14_ReadsReflectionCoefficientsAndLosses()
        {
            _tuner.ConfigureActiveFrequency(1, 2);
            _tuner.MoveTunerPerReflectionCoefficient(new Complex { Real = 0.3, Imaginary = 0.4 });
            // No termination: the tuner reports "nan", which the driver gives as 0.
            Assert.Equal(new[] { 0.0, 0.0 }, _tuner.QueryLossForAllFrequencies());
            _tuner.ConfigureTermination("load.s1p");
            // Once a termination is set, the reflection coefficients again double in phase at
            // harmonic 2 (53.13° to 106.26°), and both losses become 1.2494.
            Complex[] all = _tuner.QueryReflectionCoefficientAllFrequencies();
            Assert.Equal(2, all.Length);
            AssertPolar(0.5, 53.13, all[0]);
            AssertPolar(0.5, 106.26, all[1]);
            AssertPolar(0.5, 106.26, Assert.Single(_tuner.QueryReflectionCoefficientSpecificFrequency(2)));
            Assert.Equal(new[] { 1.2494, 1.2494 }, _tuner.QueryLossForAllFrequencies());
            Assert.Equal(new[] { 1.2494 }, _tuner.QueryLossForSpecificFrequency(1));
        }

        [Fact]
        public void Job15_ReadsTheTunerSParameters()
        {
            _tuner.ConfigureActiveFrequency(1, 2);
            // VSWR 4 gives |Γ| = 3/5 = 0.6 for S11 and S22, and the expected 0.8 for S12 and S21
            // fits 0.6² + 0.8² = 1; the phases double at harmonic 2 (30° to 60°).
            _tuner.MoveTunerPerVswr(4, 30);
            SParameters[] all = _tuner.QuerySParametersForAllFrequencies();
            Assert.Equal(2, all.Length);
            AssertPolar(0.6, 30, all[0].S11);
            AssertPolar(0.8, 0, all[0].S12);
            AssertPolar(0.8, 0, all[0].S21);
            AssertPolar(0.6, 30, all[0].S22);
            AssertPolar(0.6, 60, all[1].S11);
            AssertPolar(0.6, 60, Assert.Single(_tuner.QuerySParametersForSpecificFrequency(2)).S22);
        }

        [Fact]
        public void Job16_ListsFilesOfOneType()
        {
            // The sample folder holds one file of each type, and each query lists only files of
            // its own type.
            Assert.Equal(new[] { "sample.tun" }, _tuner.QueryFileList(DataFileType.TunFile));
            Assert.Equal(new[] { "fixture.s2p" }, _tuner.QueryFileList(DataFileType.S2PFile));
            Assert.Equal(new[] { "load.s1p" }, _tuner.QueryFileList(DataFileType.S1PFile));
        }

        [Fact]
        public void Job17_ReadsIdentity()
        {
            Assert.Equal("Alsavex Microwave,XT-982,SIM-0001,2.07", _tuner.QueryIdn());
            Assert.Equal("Ver 2.07", _tuner.QueryFirmwareVersion(out bool isDriverMatched));
            Assert.True(isDriverMatched);
            // Matches the host in the TCP resource name that opened this tuner.
            Assert.Equal("127.0.0.1", _tuner.QueryIPAddress());
        }

        /// <summary>
        /// Fixture and back port: by file (rows nearest 1 and 2 GHz, S12 and S21 in their places),
        /// by harmonic, and cleared back to a through.
        /// </summary>
        private void AssertTwoPortJob(Action<string> configureFile, Action<ushort, Complex[]> configureHarmonic,
            Func<string> queryName, Func<SParameters[]> queryAll, Func<ushort, SParameters[]> querySpecific)
        {
            // With two harmonics, the file yields two rows, taken nearest 1 and 2.
            _tuner.ConfigureActiveFrequency(1, 2);
            configureFile("fixture.s2p");
            Assert.Equal("fixture.s2p", queryName());
            SParameters[] all = queryAll();
            Assert.Equal(2, all.Length);
            AssertPolar(0.05, -30, all[0].S11);
            // S12 and S21 differ in the file, so a swap of the two would fail here.
            AssertPolar(0.95, -50, all[0].S12);
            AssertPolar(0.97, -40, all[0].S21);
            AssertPolar(0.06, -35, all[0].S22);
            AssertPolar(0.08, -60, all[1].S11);
            // Four distinct values, in the order S11, S12, S21, S22 that the asserts below expect
            // back.
            Complex[] set =
            {
                new Complex { Real = 0.1, Imaginary = -0.2 }, new Complex { Real = 0.9 },
                new Complex { Imaginary = 0.8 }, new Complex { Real = -0.3, Imaginary = 0.1 },
            };
            configureHarmonic(2, set);
            SParameters second = Assert.Single(querySpecific(2));
            AssertComplex(set[0], second.S11);
            AssertComplex(set[1], second.S12);
            AssertComplex(set[2], second.S21);
            AssertComplex(set[3], second.S22);
            // Clearing with an empty name leaves a through: S11 is 0 and S21 is 1∠0.
            configureFile(string.Empty);
            Assert.Equal(string.Empty, queryName());
            SParameters through = Assert.Single(querySpecific(1));
            AssertPolar(0, 0, through.S11);
            AssertPolar(1, 0, through.S21);
        }

        /// <summary>
        /// Positions in reply order, axis 1 first, as Job12 checks.
        /// </summary>
        private int[] Positions() => _tuner.QueryMotorAllPositions().Select(motor => motor.Position).ToArray();

        /// <summary>
        /// The first value goes to axis 1 and the second to axis 2.
        /// </summary>
        private static MotorPosition[] Motors(int carriage, int probe) => new[]
        {
            new MotorPosition { Axis = 1, Position = carriage },
            new MotorPosition { Axis = 2, Position = probe },
        };

        /// <summary>
        /// Converts degrees to radians and polar to rectangular, so 0.5 at 53.130102354156° becomes
        /// 0.3 + 0.4j, then compares the parts.
        /// </summary>
        private static void AssertPolar(double magnitude, double degrees, Complex actual) =>
            AssertComplex(new Complex { Real = magnitude * Math.Cos(degrees * Math.PI / 180), Imaginary = magnitude * Math.Sin(degrees * Math.PI / 180) }, actual);

        private static void AssertComplex(Complex expected, Complex actual)
        {
            // Each part must agree within an absolute tolerance of 1e-9.
            Assert.Equal(expected.Real, actual.Real, 1e-9);
            Assert.Equal(expected.Imaginary, actual.Imaginary, 1e-9);
        }
    }
}
