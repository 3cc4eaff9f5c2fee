using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using NationalInstruments;
using NationalInstruments.Visa;

namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This driver is developed for use with Alsavex Microwave Tuner XT series to configure and control 
    /// the tuner and retrieve data from it. 
    /// </summary>
    public class AlsavexTunerXT : IDisposable
    {
        /// <summary>
        /// These negative codes are only embedded in exception messages. They are not returned or
        /// compared anywhere in this driver.
        /// </summary>
        private const int _idQueryError = -1074003951;
        private const int _parameterError = -1074003981;
        private const int _returnValueError = -1074003982;
        private const int _initializeError = -1074003983;
        private const int _waitCompleteError = -1074003984;

        /// <summary>
        /// Only the major part of the firmware version is checked. With this set to 2, a firmware
        /// version of "2.07" or "2.15" counts as matched, and "3.00" does not.
        /// </summary>
        private const int _supportedMajorVersion = 2;
        /// <summary>
        /// This one value, in milliseconds, serves as the VISA I/O timeout for TCP and serial
        /// sessions and also as the overall limit for the read loops in QueryError and
        /// ReadContentWithQuotation.
        /// </summary>
        private const int _timeOutForLoop = 10000;

        private readonly string _queryIdn = "*IDN?";
        private readonly string _waitOperationComplete = "*OPC?";
        private readonly string _stop = "STOP";
        private readonly string _backPort = "BACK";
        private readonly string _queryBackPort = "BACK?";
        private readonly string _queryBackPortSParameters = "BACK:SPAR?";
        private readonly string _calibration = "CALIB";
        private readonly string _queryCurrentCalibFile = "CALIB?";
        private readonly string _queryCaliInfo = "CALINFO?";
        private readonly string _clear = "CLEAR";
        private readonly string _queryDir = "DIR?";
        private readonly string _fixture = "FIXTURE";
        private readonly string _queryFixture = "FIXTURE?";
        private readonly string _queryFixtureSParameters = "FIXTURE:SPAR?";
        private readonly string _freq = "FREQ";
        private readonly string _queryFreq = "FREQ?";
        private readonly string _queryGamma = "GAMMA?";
        private readonly string _init = "INIT";
        private readonly string _setPosition = "POS";
        private readonly string _queryPosition = "POS?";
        private readonly string _querySParameters = "SPAR?";
        private readonly string _queryStatus = "STATUS?";
        private readonly string _termination = "TERM";
        private readonly string _queryTermination = "TERM?";
        private readonly string _queryTerminationSParameters = "TERM:SPAR?";
        private readonly string _tuneMag = "TUNE";
        private readonly string _tuneVswr = "TUNE:VSWR";
        private readonly string _queryVswr = "VSWR?";
        private readonly string _queryIPAddress = "IP?";
        private readonly string _queryError = "SYST:ERR?";
        private readonly string _queryFirmwareVersion = "SYST:VER?";

        private MessageBasedSession _mbSession = null;
        /// <summary>
        /// This is the harmonic count last accepted by ConfigureActiveFrequency. It sets the valid
        /// range 1.._nHarm for the per-frequency queries and decides whether replies are read as
        /// one line or as a quoted block that spans several lines. Dispose sets it back to 1.
        /// </summary>
        private ushort _nHarm = 1;

        /// <summary>
        /// Gets and sets the list of calibrations.
        /// </summary>
        public List<Calibration> CalibrationInfoList
        {
            get;
            set;
        }

        private AlsavexTunerXT()
        {
        }

        /// <summary>
        /// This constructor creates a driver session for use with the instrument.
        /// </summary>
        /// <param name="resourceName">Contains the resource name of the device to initialize.</param>
        /// <param name="idnQuery">Indicates whether to perform an ID query on the device.  
        /// AVAILABLE VALUES: <b>True</b> performs a device ID query to verify that the device is a valid instrument. 
        /// <b>False</b> does not perform the query.</param>
        /// <param name="reset">Indicates whether to reset the tuner.Can reset the device when it is initializing. 
        /// AVAILABLE VALUES: <b>True</b> resets the tuner. <b>False</b> does not reset.</param>
        public AlsavexTunerXT(string resourceName, bool idnQuery, bool reset)
        {
            try
            {
                OpenTunerSession(resourceName);
                if (idnQuery)
                {
                    string idString = QueryIdn();
                    // The two lookaheads require both "Alsavex Microwave" and "XT" as whole words
                    // anywhere in the ID string, in either order. An ID such as "Alsavex
                    // Microwave,XT-900,..." passes, but "XT900" alone does not, because the word
                    // boundary fails between "XT" and "9".
                    string pattern = @"^(?=.*\bAlsavex Microwave\b)(?=.*\bXT\b).*$";
                    Regex rx = new Regex(pattern);
                    MatchCollection matches = rx.Matches(idString);
                    if (matches == null || matches.Count <= 0)
                    {
                        throw new CustomTunerException("The ID Query failed.");
                    }
                }
                //reset tuner
                if (reset)
                {
                    ResetTuner();
                }
                else
                {
                    // When no reset is requested, the motors are still homed so that positions
                    // start from a known reference.
                    InitializeTunerAllMotors();
                }
                // This drains any errors left by opening, homing or reset, so they surface here as
                // a failed construction rather than on the first later call.
                QueryError();
            }
            catch (Exception ex)
            {
                //Intentionally wrap with IO exception.
                Dispose();
                // Any failure, including a failed ID match, a timeout or a device error, is
                // reported as an IOException with error code -1074003983 and the cause attached as
                // the inner exception. Dispose runs first so the VISA session is not left open.
                throw new IOException(
                    string.Format(CultureInfo.InvariantCulture,
                        "Error {0}: The tuner can't be initialized. This may mean that you selected the wrong instrument or " +
                        "your instrument did not respond. You may also be using the firmware version that is not officially " +
                        "supported by this driver. The driver supports firmware version 2.07, make sure you have flashed the " +
                        "tuner with the 2.07 firmware."
                        , _initializeError),
                    ex);
            }
        }

        #region configuration

        /// <summary>
        /// This method waits for the tuner instrument to return a string signifying that pending operations have completed. 
        /// Typically, you call this method after calling another method to initialize the device or set properties.
        /// </summary>
        /// <param name="timeout">Specifies the amount of time, in seconds, that the method will wait for the device to return "1". 
        /// If the device does not return "1", an exception is thrown.
        /// Default Value: 30</param>
        public void WaitForOperationComplete(ushort timeout = 30)
        {
            VerifySession();
            // Send the command "*OPC?" with the specified wait time
            string waitOPCCommand = _waitOperationComplete +
                " " +
                timeout.ToString(CultureInfo.InvariantCulture) + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(waitOPCCommand);

            _mbSession.FormattedIO.ReadBufferSize = 256;
            // The VISA I/O timeout still applies to this read, so a device-side wait longer than
            // that timeout can end in a VISA timeout before the "1" arrives.
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');

            // The comparison needs the exact string "1" after the read; any other reply is treated
            // as a failure.
            if (!info.Equals("1"))
            {
                throw (new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error {0}: Failed to wait for operation complete. This may mean timeout or error has occurred. " +
                    "You may select the wrong instrument or your instrument doesn't respond. Please reboot the tuner and try again.",
                    _waitCompleteError)));
            }
        }

        /// <summary>
        /// This method initializes the tuner, configures the tuner with default specifications, and
        /// initializes the driver session variables.
        /// </summary>
        public void ResetTuner()
        {
            VerifySession();
            // CLEAR goes before INIT so that homing runs with the driver's default setup rather
            // than whatever was configured before.
            ClearSetup();
            InitializeTunerAllMotors();
        }

        /// <summary>
        /// This method frees all resources allocated for the session. If a reset to driver defaults is not performed in advance,
        /// the tuner may be left in an invalid state on next initialize.
        /// The driver session can not be used again until another instantiation of the driver object is constructed. 
        /// You should not call the driver after this invocation.   
        /// </summary>
        public void Dispose()
        {
            if (_mbSession != null)
            {
                // The session is set to null after disposal, so every later call fails in
                // VerifySession. A second Dispose does nothing.
                _mbSession.Dispose();
                _mbSession = null;
            }
            _nHarm = 1;
            // Cached calibration info is dropped together with the session, because it describes
            // the tuner that was open.
            CalibrationInfoList = null;
        }

        /// <summary>
        /// This method read and parse calibration information from specified calibration file. 
        /// </summary>
        /// <param name="tunFile">Specifies the name of the tuner (.tun file) that contains the calibration information.
        /// It can be full path or only file name.</param>
        public void ConfigureCalibrationFile(string tunFile)
        {
            VerifySession();
            string calibrationConfig = _calibration +
                " " +
                tunFile +
                "\n";
            // The file name is sent verbatim with no quoting, so a name that contains spaces
            // reaches the tuner as several arguments.
            _mbSession.FormattedIO.PrintfAndFlush(calibrationConfig);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the fixture file of the tuner instrument.
        /// </summary>
        /// <param name="s2pFile">This parameter specifies the name of the .s2p file for the fixture. The method will query the S-parameters 
        /// from the specified the .s2p file. If an empty string is given then un-fixturing will be disabled.</param>
        public void ConfigureFixture(string s2pFile)
        {
            VerifySession();
            string configFixture = _fixture +
                " " +
                s2pFile +
                "\n";
            // An empty s2pFile produces "FIXTURE \n", which the parameter description states
            // disables un-fixturing.
            _mbSession.FormattedIO.PrintfAndFlush(configFixture);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the fixture file of the tuner instrument.
        /// </summary>
        /// <param name="idx">This parameter specifies no. of harmonic to be configured.First harmonic = 1 and so on.</param>
        /// <param name="sParameters">This parameter specifies the S-Parameters of the fixture for multi-harmonic, for first harmonic =1, second harmonic =2 and so on.
        /// The user can get these paramters by QueryFixtureSParametersForAllFrequencies().</param>
        public void ConfigureFixture(ushort idx, Complex[] sParameters)
        {
            VerifySession();

            string configFixture = _fixture +
                " " +
                idx.ToString(CultureInfo.InvariantCulture);
            // Each S-parameter is sent as a magnitude and a phase in degrees, in array order,
            // after the harmonic index. For example, 0+1j is sent as "1 90", and -1+0j as "1 180".
            foreach (Complex compSParam in sParameters)
            {
                // Math.Atan2 returns the phase in the range -180..180 degrees, so a value of 0-1j
                // is sent as -90 and not as 270.
                double magnitudeSParam = Math.Sqrt(Math.Pow(compSParam.Real, 2.0f) + Math.Pow(compSParam.Imaginary, 2.0f));
                double phaseSParam = Math.Atan2(compSParam.Imaginary, compSParam.Real) / Math.PI * 180.0;
                configFixture += " " + magnitudeSParam.ToString(CultureInfo.InvariantCulture) + " " + phaseSParam.ToString(CultureInfo.InvariantCulture);
            }
            configFixture += "\n";
            // The whole command, holding all value pairs, goes out in a single write and ends with
            // one newline.
            _mbSession.FormattedIO.PrintfAndFlush(configFixture);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the backport file of the tuner instrument.
        /// </summary>
        /// <param name="s2pFile">This parameter specifies the name of the .s2p file for the back port. The method will query the S-parameters 
        /// from the specified the .s2p file. If an empty string is given then un-fixturing will be disabled.</param>
        public void ConfigureBackPort(string s2pFile)
        {
            VerifySession();
            string configureBackport = _backPort +
                " " +
                s2pFile +
                "\n";
            _mbSession.FormattedIO.PrintfAndFlush(configureBackport);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the backport file of the tuner instrument.
        /// </summary>
        /// <param name="idx">This parameter specifies no. of harmonic to be configured.First harmonic = 1 and so on.</param>
        /// <param name="sParameters">This parameter specifies the S-Parameters of the back port for multi-harmonic, for first harmonic =1, second harmonic =2 and so on.</param>
        public void ConfigureBackPort(ushort idx, Complex[] sParameters)
        {
            VerifySession();

            string backportWithPara = _backPort +
                " " +
                idx.ToString(CultureInfo.InvariantCulture);
            // This uses the same magnitude/phase encoding as ConfigureFixture: one "magnitude
            // phase" pair per S-parameter, in array order.
            foreach (Complex compSParam in sParameters)
            {
                double magnitudeSParam = Math.Sqrt(Math.Pow(compSParam.Real, 2.0f) + Math.Pow(compSParam.Imaginary, 2.0f));
                double phaseSParam = Math.Atan2(compSParam.Imaginary, compSParam.Real) / Math.PI * 180.0;
                backportWithPara += " " + magnitudeSParam.ToString(CultureInfo.InvariantCulture) + " " + phaseSParam.ToString(CultureInfo.InvariantCulture);
            }
            backportWithPara += "\n";
            _mbSession.FormattedIO.PrintfAndFlush(backportWithPara);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the termination file of the tuner instrument.
        /// </summary>
        /// <param name="s1pFile">This parameter specifies the name of the .s1p file for the termination. The method will query the S-parameters 
        /// from the specified the .s1p file. If an empty string is given then calculation of true impedance will be disabled.</param>
        public void ConfigureTermination(string s1pFile)
        {
            VerifySession();
            string termination = _termination +
                " " +
                s1pFile +
                "\n";
            _mbSession.FormattedIO.PrintfAndFlush(termination);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the termination file of the tuner instrument.
        /// </summary>
        /// <param name="idx">This parameter specifies no. of harmonic to be configured.First harmonic = 1 and so on.</param>
        /// <param name="sParameters">This parameter specifies the S-Parameters of the termination for multi-harmonic, for first harmonic =1, second harmonic =2 and so on.</param>
        public void ConfigureTermination(ushort idx, Complex sParameters)
        {
            VerifySession();
            // The single termination reflection coefficient is converted to magnitude and degrees.
            // For example, 0.5+0.5j gives a magnitude of about 0.7071 and a phase of 45.
            double magnitudeSParam = Math.Sqrt(Math.Pow(sParameters.Real, 2.0f) + Math.Pow(sParameters.Imaginary, 2.0f));
            double phaseSParam = Math.Atan2(sParameters.Imaginary, sParameters.Real) / Math.PI * 180.0;
            string termWithPara = _termination +
                " " +
                idx.ToString(CultureInfo.InvariantCulture) +
                " " + magnitudeSParam.ToString(CultureInfo.InvariantCulture) +
                " " + phaseSParam.ToString(CultureInfo.InvariantCulture) +
                "\n";
            _mbSession.FormattedIO.PrintfAndFlush(termWithPara);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method configures the frequency value for the system.
        /// </summary>
        /// <param name="frequency">This parameter specifies the input frequency value to the system.</param>
        /// <param name="numberOfHarmonics">Specifies the number of harmonic frequencies to be used. Must be between 1 to 4.</param>
        public void ConfigureActiveFrequency(double frequency, ushort numberOfHarmonics = 1)
        {
            VerifySession();
            // The command use is FREQ f(GHz  1 - 4) 
            string freqConfig = _freq +
                " " +
                frequency.ToString(CultureInfo.InvariantCulture) +
                " " +
                numberOfHarmonics.ToString(CultureInfo.InvariantCulture) +
                "\n";
            _mbSession.FormattedIO.PrintfAndFlush(freqConfig);
            WaitForOperationComplete();
            QueryError();
            // This is updated only after the tuner confirmed the command and reported no error, so
            // a rejected FREQ leaves the previous harmonic count in force.
            _nHarm = numberOfHarmonics;
        }

        /// <summary>
        /// This method moves all tuners to the home position.
        /// </summary>
        public void InitializeTunerAllMotors()
        {
            VerifySession();
            string initTuner = _init + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(initTuner);
            // Homing every axis can take longer than a single move, so the device-side wait is 60
            // s instead of the default 30 s.
            WaitForOperationComplete(60);
            QueryError();
        }

        /// <summary>
        /// This method moves specific tuner to the home position.
        /// </summary>
        /// <param name="idx">This input parameter specifies the axis number which needs to be moved to
        /// Initial position.</param>
        public void InitializeTunerSpecificMotor(ushort idx)
        {
            VerifySession();
            string initTuner = _init +
                             " " +
                             idx.ToString(CultureInfo.InvariantCulture) +
                             "\n";
            _mbSession.FormattedIO.PrintfAndFlush(initTuner);
            // A single axis uses the default 30 s wait, in contrast to the 60 s used for homing
            // all axes.
            WaitForOperationComplete();
            QueryError();
        }
        #endregion
        #region tuning

        /// <summary>
        /// This method moves the tuner carriages to a position that 
        /// corresponds to a specific load VSWR and load phase.
        /// </summary>
        /// <param name="vswr">Specifies the magnitude of the load reflection coefficient.</param>
        /// <param name="phase">Specifies the phase of the load reflection coefficient.</param>
        public void MoveTunerPerVswr(double vswr, double phase)
        {
            VerifySession();
            // VSWR and phase are passed through as given, with no conversion, unlike
            // MoveTunerPerReflectionCoefficient.
            string moveByVswr = _tuneVswr +
                " " +
                vswr.ToString(CultureInfo.InvariantCulture) +
                " " +
                phase.ToString(CultureInfo.InvariantCulture) +
                "\n";
            _mbSession.FormattedIO.PrintfAndFlush(moveByVswr);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method moves the tuner, based on per axis position in its current coordinate system.-
        /// </summary>
        /// <param name="positions">Specifies the axis number and its corresponding position in its current coordinate system.</param>
        public void MoveTunerPerMotorPosition(MotorPosition[] positions)
        {
            VerifySession();
            string motorConfig = _setPosition;
            // Axes are sent as "axis position" pairs in array order. For example, {1,100},{2,250}
            // becomes "POS 1 100 2 250".
            foreach (MotorPosition motorInfo in positions)
            {
                motorConfig = motorConfig +
                    " " +
                    motorInfo.Axis.ToString(CultureInfo.InvariantCulture) +
                    " " +
                    motorInfo.Position.ToString(CultureInfo.InvariantCulture);
            }
            motorConfig += "\n";
            _mbSession.FormattedIO.PrintfAndFlush(motorConfig);
            WaitForOperationComplete();
            QueryError();
        }

        /// <summary>
        /// This method moves the tuner based on a specified reflection coefficient. 
        /// This method instructs the tuner to go to the tuning point with the magnitude and the angle of a specified complex gFactor.
        /// </summary>
        /// <param name="reflectionCoefficient">Specifies the real and imaginary parts.</param>
        public void MoveTunerPerReflectionCoefficient(Complex reflectionCoefficient)
        {
            VerifySession();
            // The complex target is turned into magnitude and degrees for TUNE. For example,
            // 0.3+0.4j is sent as "TUNE 0.5 53.13...".
            double magnitude = Math.Sqrt(Math.Pow(reflectionCoefficient.Real, 2.0f) + Math.Pow(reflectionCoefficient.Imaginary, 2.0f));
            double phase = Math.Atan2(reflectionCoefficient.Imaginary, reflectionCoefficient.Real) / Math.PI * 180.0;
            string tuneMagGam = _tuneMag +
                " " +
                magnitude.ToString(CultureInfo.InvariantCulture) +
                " " +
                phase.ToString(CultureInfo.InvariantCulture) +
                "\n";
            // No *OPC? wait follows, so this method returns before the carriages have stopped. A
            // position read straight afterwards can show an intermediate state.
            _mbSession.FormattedIO.PrintfAndFlush(tuneMagGam);
            // This command doesn't need "*OPC" query.
            QueryError();
        }
        #endregion

        #region abort and clear

        /// <summary>
        /// This method stops all motors' movement.
        /// </summary>
        public void Abort()
        {
            VerifySession();
            string abortCommand = _stop + "\n";
            // STOP is not followed by *OPC?, so it is not delayed behind a pending movement.
            _mbSession.FormattedIO.PrintfAndFlush(abortCommand);
            QueryError();
        }

        /// <summary>
        /// This method clears all settings that were configured through this driver, except the fixture and the termination file settings.
        /// This method also clears all the errors and resets the tuner to drivers's default settings.
        /// </summary>
        public void ClearSetup()
        {
            VerifySession();
            string clearCommand = _clear + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(clearCommand);
            // The buffer size set here applies to the reads inside WaitForOperationComplete and
            // QueryError, and those two set their own sizes anyway.
            _mbSession.FormattedIO.ReadBufferSize = 256;
            WaitForOperationComplete();
            QueryError();
        }
        #endregion

        #region query
        /// <summary>
        /// This method reads an instrument’s ID.
        /// </summary>
        /// <returns>id string of the instrument queried.</returns>
        public string QueryIdn()
        {
            VerifySession();
            string idnQuery = _queryIdn + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(idnQuery);
            // This read happens in the constructor before any error check, so a reply without a
            // newline ends in a VISA timeout and not in a tuner error.
            return _mbSession.FormattedIO.ReadUntilMatch('\n');
        }

        /// <summary>
        /// This method reads the error queue to determine if the Tuner Controller has detected any internal errors.
        /// </summary>
        public void QueryError()
        {
            VerifySession();
            bool noError = false;
            string errorMsg = string.Empty;
            int errorCnt = 0;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // The error queue is read one entry per query until an entry containing "No Error"
            // comes back. Every other entry is appended, newline-separated, to the message that
            // gets thrown.
            while (noError == false)
            {
                string errorQuery = _queryError + "\n";
                _mbSession.FormattedIO.PrintfAndFlush(errorQuery);
                _mbSession.FormattedIO.ReadBufferSize = 1024;
                string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
                // The match is a case-sensitive substring test, so only the exact spelling "No
                // Error" ends the loop.
                noError = info.Contains("No Error");
                if (!noError)
                {
                    errorCnt++;
                    errorMsg += info + "\n";
                }
                // If the queue never reports "No Error" within 10 s, a TimeoutException is thrown,
                // and the errors collected so far are lost.
                if (stopWatch.ElapsedMilliseconds > _timeOutForLoop)
                {
                    throw new TimeoutException();
                }
            }
            // All queued errors are reported together in one exception, which leaves the queue
            // empty for the next command.
            if (errorCnt > 0)
            {
                throw new CustomTunerException(errorMsg);
            }
        }

        /// <summary>
        /// This method queries the current positions of all motors.
        /// </summary>
        /// <returns>Motor position information.</returns>
        public MotorPosition[] QueryMotorAllPositions()
        {
            VerifySession();
            string queryPositionPerAxis = _queryPosition + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryPositionPerAxis);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            // The error queue is drained before parsing, so a device error takes precedence over a
            // parse failure of the reply.
            QueryError();
            return (ParsePositionsString(info));
        }

        /// <summary>
        /// This method queries the current position of specific motor.
        /// </summary>
        /// <param name="idx">Specifies the axis number to be queried.</param>
        /// <returns>Motor position information.</returns>
        public MotorPosition[] QuerySpecificMotorPosition(ushort idx)
        {
            VerifySession();
            string queryPositionPerAxis = _queryPosition +
                                         " " +
                                         idx.ToString(CultureInfo.InvariantCulture) +
                                         "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryPositionPerAxis);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return (ParsePositionsString(info, idx));
        }

        /// <summary>
        /// This method queries the current measurement of vswr and phase for all frequencies.
        /// </summary>
        /// <returns>Array of VSWR and phase</returns>
        public PhaseVswr[] QueryVswrForAllFrequencies()
        {
            VerifySession();
            string queryPhaseVswr = _queryVswr +
                             "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryPhaseVswr);
            string info = string.Empty;
            // With more than one harmonic the reply is a quoted block that spans several lines. A
            // single harmonic gives one plain line.
            if (_nHarm > 1)
            {
                // The 60000 here is a read buffer size in bytes, not a timeout.
                info = ReadContentWithQuotation(60000);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            return ParseVswrString(info);
        }

        /// <summary>
        /// This method queries the current measurement of vswr and phase for a specific frequency.
        /// </summary>
        /// <param name="idx">This parameter specifies the input frequency index for which to query the VSWR and phase.</param>
        /// <returns>Array of VSWR and phase</returns>
        public PhaseVswr[] QueryVswrForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string queryPhaseVswr = string.Empty;
            // idx is 1-based and limited by the harmonic count last set through
            // ConfigureActiveFrequency. With _nHarm = 2, only 1 and 2 are accepted, and 0 or 3
            // throw before anything is sent.
            if (idx > 0 && idx <= _nHarm)
            {
                queryPhaseVswr = _queryVswr +
                               " " +
                               idx.ToString(CultureInfo.InvariantCulture) +
                               "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx must be greater than 0 and less than or equal to the number of harmonics.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(queryPhaseVswr);
            string info;
            if (_nHarm > 1)
            {
                info = ReadContentWithQuotation(60000);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            return ParseVswrString(info);
        }

        /// <summary>
        /// This method queries the array of reflection coefficients for all frequencies.
        /// </summary>
        /// <returns>Array of reflection coefficient</returns>
        public Complex[] QueryReflectionCoefficientAllFrequencies()
        {
            VerifySession();
            string queryGamma = _queryGamma +
                             "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryGamma);
            string info;
            if (_nHarm > 1)
            {
                info = ReadContentWithQuotation(60000);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            List<double> lossList;
            // The loss values are parsed as well but thrown away here. QueryLossForAllFrequencies
            // sends the same GAMMA? query and keeps them.
            return (ParseGammasString(info, out lossList));
        }

        /// <summary>
        /// This method queries the reflection coefficient for a specific frequency.
        /// </summary>
        /// <param name="idx">This parameter specifies the input frequency index for which to query the reflection coefficient.</param>
        /// <returns>Array of reflection coefficient</returns>
        public Complex[] QueryReflectionCoefficientSpecificFrequency(ushort idx)
        {
            VerifySession();
            string queryGamma = string.Empty;
            if (idx > 0 && idx <= _nHarm)
            {
                queryGamma = _queryGamma +
                             " " +
                             idx.ToString(CultureInfo.InvariantCulture) +
                             "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx is invalid. The value of idx must be greater than 0 and less than or equal to the number of harmonics.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(queryGamma);
            string info;
            if (_nHarm > 1)
            {
                info = ReadContentWithQuotation(60000);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            List<double> lossList;
            return (ParseGammasString(info, out lossList));
        }

        /// <summary>
        /// This method queries the array of loss values for all frequencies.
        /// </summary>
        /// <returns>Array of loss values.</returns>
        public double[] QueryLossForAllFrequencies()
        {
            VerifySession();
            string queryGamma = _queryGamma +
                             "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryGamma);
            string info;
            if (_nHarm > 1)
            {
                // The same GAMMA? reply is read with a smaller buffer than in the
                // reflection-coefficient queries.
                info = ReadContentWithQuotation(2048);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            List<double> lossList;
            ParseGammasString(info, out lossList);
            // One loss value exists per parsed gamma group, and a "nan" loss from the tuner comes
            // back as 0.
            return lossList.ToArray();
        }

        /// <summary>
        /// This method queries the loss value for a specific frequency.
        /// </summary>
        /// <param name="idx">This parameter specifies the input frequency index for which to query the loss.</param>
        /// <returns>Array of loss value.</returns>
        public double[] QueryLossForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string queryGamma = string.Empty;
            if (idx > 0 && idx <= _nHarm)
            {
                queryGamma = _queryGamma +
                             " " +
                             idx.ToString(CultureInfo.InvariantCulture) +
                             "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx is invalid. The value of idx must be greater than 0 and less than or equal to the number of harmonics.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(queryGamma);
            string info;
            if (_nHarm > 1)
            {
                info = ReadContentWithQuotation(2048);
            }
            else
            {
                info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            }
            QueryError();
            List<double> lossList;
            ParseGammasString(info, out lossList);
            return lossList.ToArray();
        }

        /// <summary>
        /// This method queries the S-parameters for all frequencies.
        /// </summary>
        /// <returns>Array of S-parameters.</returns>
        public SParameters[] QuerySParametersForAllFrequencies()
        {
            VerifySession();
            // Index 0 in the SPAR? command requests every frequency.
            string querySParameters = _querySParameters + " 0" + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            // S-parameter replies are always read as a quoted block, whatever the harmonic count.
            string info = ReadContentWithQuotation(2048);
            QueryError();
            return (ParseSParameters(info));
        }

        /// <summary>
        /// This method queries the S-parameters for a specific frequency.
        /// </summary>
        /// <param name="idx">This parameter specifies the input index of frequency for which to query the S-parameters.</param>
        /// <returns>Array of S-parameters.</returns>
        public SParameters[] QuerySParametersForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string querySParameters = _querySParameters +
                                     " " +
                                     idx.ToString(CultureInfo.InvariantCulture) +
                                     "\n";
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = ReadContentWithQuotation(2048);
            QueryError();
            return (ParseSParameters(info));
        }

        /// <summary>
        /// This method queries the fixture file name of tuner instrument.
        /// </summary>
        /// <returns>Fixture file name</returns>
        public string QueryFixture()
        {
            VerifySession();
            string queryFixture = _queryFixture +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryFixture);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return info;
        }

        /// <summary>
        /// This method queries the array of fixture's s-parameters for all frequincies.
        /// </summary>
        /// <returns>Array of fixture's s-parameters</returns>
        public SParameters[] QueryFixtureSParametersForAllFrequencies()
        {
            VerifySession();
            string querySParameters = _queryFixtureSParameters +
                                     "\n";
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = ReadContentWithQuotation(2048);
            QueryError();
            return (ParseFixtureBackSParameters(info));
        }

        /// <summary>
        /// This method queries the fixture's s-parameters.
        /// </summary>
        /// <param name="idx">This parameter specifies the input index of frequency for which to query the fixture file.</param>
        /// <returns>Array of fixture's s-parameters. Value size is 4.</returns>
        public SParameters[] QueryFixtureSParametersForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string querySParameters = string.Empty;
            if (idx <= _nHarm && idx > 0)
            {
                querySParameters = _queryFixtureSParameters +
                                     " " +
                                     idx.ToString(CultureInfo.InvariantCulture) +
                                     "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx is invalid. The value of idx must be greater than 0 and less than or equal to the number of frequencies.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            // A single-frequency reply is read as one line, unlike the all-frequency form, which
            // is read as a quoted block.
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return (ParseFixtureBackSParameters(info));
        }

        /// <summary>
        /// This method queries the file name that is used as backport.
        /// </summary>
        /// <returns>Un-fixturing file name</returns>
        public string QueryBackPort()
        {
            VerifySession();
            string queryBackPort = _queryBackPort +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryBackPort);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return info;
        }

        /// <summary>
        /// This method queries the array of backport's s-parameters for all frequincies.
        /// </summary>
        /// <returns>Array of backport's s-parameters</returns>
        public SParameters[] QueryBackPortSParametersForAllFrequencies()
        {
            VerifySession();
            string querySParameters = _queryBackPortSParameters +
                                     "\n";
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = ReadContentWithQuotation(2048);
            QueryError();
            return (ParseFixtureBackSParameters(info));
        }

        /// <summary>
        /// This method queries the backport's s-parameters.
        /// </summary>
        /// <param name="idx">This parameter specifies the input index of frequency for which to query the backport file.</param>
        /// <returns>Array of backport's s-parameters. Value size is 4.</returns>
        public SParameters[] QueryBackPortSParametersForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string querySParameters = string.Empty;
            if (idx <= _nHarm && idx > 0)
            {
                querySParameters = _queryBackPortSParameters +
                                     " " +
                                     idx.ToString(CultureInfo.InvariantCulture) +
                                     "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx is invalid. The value of idx must be greater than 0 and less than or equal to the number of frequencies.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return (ParseFixtureBackSParameters(info));
        }

        /// <summary>
        /// This method queries the file name of current termination.
        /// </summary>
        /// <returns>File path and name of the current termination.</returns>
        public string QueryTermination()
        {
            VerifySession();
            string queryTerm = _queryTermination +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryTerm);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return info;
        }

        /// <summary>
        /// This method queries the array of termination's s-parameters for all frequencies.
        /// </summary>
        /// <returns>Array of termination's s-parameters.</returns>
        public Complex[] QueryTerminationSParametersForAllFrequencies()
        {
            VerifySession();
            string querySParameters = _queryTerminationSParameters +
                                     "\n";
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = ReadContentWithQuotation(2048);
            QueryError();
            return (ParseTermSParameters(info));
        }

        /// <summary>
        /// This method queries the termination's s-parameters for specific frequency.
        /// </summary>
        /// <param name="idx">This parameter specifies the input index of frequency for which to query the termination s-parameters.</param>
        /// <returns>Array of termination's s-parameters.</returns>
        public Complex[] QueryTerminationSParametersForSpecificFrequency(ushort idx)
        {
            VerifySession();
            string querySParameters = string.Empty;
            if (idx <= _nHarm && idx > 0)
            {
                querySParameters = _queryTerminationSParameters +
                                     " " +
                                     idx.ToString(CultureInfo.InvariantCulture) +
                                     "\n";
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error: {0}: The value of idx is invalid. The value of idx must be greater than 0 and less than or equal to the number of frequencies.",
                    _parameterError));
            }
            _mbSession.FormattedIO.PrintfAndFlush(querySParameters);
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return (ParseTermSParameters(info));
        }

        /// <summary>
        /// This method queries the frequencies in use.
        /// </summary>
        /// <returns>Frequency value</returns>
        public double[] QueryActiveFrequency()
        {
            VerifySession();
            string queryFreq = _queryFreq +
                             "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryFreq);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return (ParseFrequencyString(info));
        }

        /// <summary>
        /// This method queries the file list of the specified file type.
        /// </summary>
        /// <param name="fileType">This parameter specifies the file type of the returned file list.</param>
        /// <returns>A list of file names.</returns>
        public string[] QueryFileList(DataFileType fileType)
        {
            VerifySession();
            List<string> completeDirList = QueryCurrentWorkingDirectory();
            List<string> resultList = new List<string>();

            foreach (string tempName in completeDirList)
            {
                switch (fileType)
                {
                    case DataFileType.TunFile:
                        // The extension must be one of the spellings in this literal list:
                        // ".tun", ".TUN" or ".Tun". A name without an extension matches none.
                        if (".tun|.TUN | .Tun".Split('|').Any(ext => ext.Trim() == Path.GetExtension(tempName)))
                        {
                            resultList.Add(tempName);
                        }
                        break;
                    case DataFileType.S2PFile:
                        // This uses the same test as for .tun, covering the four case
                        // spellings listed.
                        if (".S2P|.S2p|.s2p|.s2P".Split('|').Any(ext => ext.Trim() == Path.GetExtension(tempName)))
                        {
                            resultList.Add(tempName);
                        }
                        break;
                    case DataFileType.S1PFile:
                        if (".S1P|.S1p|.s1p|.s1P".Split('|').Any(ext => ext.Trim() == Path.GetExtension(tempName)))
                        {
                            resultList.Add(tempName);
                        }
                        break;
                    default:
                        break;
                }
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// This method queries the name of the calibration file that is currently
        /// used for the mechanical calculations for the system.
        /// </summary>
        /// <returns>Calibration file name.</returns>
        public string QueryCurrentCalibrationFile()
        {
            VerifySession();
            string calFile = _queryCurrentCalibFile +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(calFile);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            return info;
        }

        /// <summary>
        /// This method queries the status of the tuner.
        /// </summary>
        /// <returns>Tuner status, 0 if it is in calibrated range, 
        /// 1 if it is outside the calibration range.</returns>
        public int QueryTunerStatus()
        {
            VerifySession();
            string calibrated = _queryStatus +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(calibrated);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            // A non-numeric reply raises FormatException here, before any range check.
            int status = Convert.ToInt32(info, CultureInfo.InvariantCulture);
            // The result is collapsed to 0 when inside the calibrated range and 1 for any positive
            // code. A negative code is rejected.
            if (status == 0)
            {
                return 0;
            }
            else if (status > 0)
            {
                return 1;
            }
            else
            {
                throw new CustomTunerException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Error {0}: The status returned from tuner is not recognized.",
                    _returnValueError));
            }
        }

        /// <summary>
        /// This method gets the information of the calibration file.
        /// </summary>
        /// <param name="calibrationFile">The name of the calibration file to be queried.
        /// The complete file path is optional. The path is by default the "cal" 
        /// folder of the driver installation.If a file name without path is provided, 
        /// the specified file is expected to reside in the same folder. When calibrationFile is passed as empty string,
        /// the geometry info of current calibration file is returned.</param>
        /// <returns>Calibration information.</returns>
        public Calibration[] QueryCurrentCalibrationInfo(string calibrationFile = null)
        {
            VerifySession();
            string calInfo = string.Empty;
            // Both null and "" query the calibration file currently loaded, so "CALINFO?" is sent
            // without an argument.
            if (string.IsNullOrEmpty(calibrationFile))
            {
                calInfo = _queryCaliInfo +
                             "\n";
            }
            else
            {
                calInfo = _queryCaliInfo +
                            " " +
                            calibrationFile +
                             "\n";
            }

            _mbSession.FormattedIO.PrintfAndFlush(calInfo);
            // The flag makes the quoted read remove only the last character, because
            // ParseCalibrationInfo strips the trailing comma itself.
            string info = ReadContentWithQuotation(2048, true);
            QueryError();
            return (ParseCalibrationInfo(info));
        }

        /// <summary>
        /// This method queries the firmware version of the instrument.
        /// </summary>
        /// <param name="isDriverMatched">Output true if the firmware and driver version match.</param>
        /// <returns>Firmware version</returns>
        public string QueryFirmwareVersion(out bool isDriverMatched)
        {
            VerifySession();
            isDriverMatched = false;
            string firmware = _queryFirmwareVersion +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(firmware);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            // Only the first "d.dd" pattern in the reply is used. For example, "Ver 2.07" gives
            // major 2. A reply with no such pattern leaves isDriverMatched false.
            string pattern = @"\d{1}\.\d{2}";
            Regex rx = new Regex(pattern);
            MatchCollection matches = rx.Matches(info);
            if (matches.Count > 0)
            {
                string version = matches[0].Value;
                string[] majorMinorPair = version.Split('.');
                int major = Convert.ToInt32(majorMinorPair[0], CultureInfo.InvariantCulture);
                isDriverMatched = major == _supportedMajorVersion;
            }

            return info;
        }

        /// <summary>
        /// This method queries how many motors are used in the instrument.
        /// </summary>
        /// <returns>Number of motors</returns>
        public int QueryTunerMotorsCount()
        {
            VerifySession();
            string queryPositionPerAxis = _queryPosition +
              "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryPositionPerAxis);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            QueryError();
            // The count is the number of comma-separated fields in the POS? reply, so "0,0,0"
            // gives 3. An empty line still counts as 1.
            string[] positions = info.Split(',');
            return positions.Length;
        }

        /// <summary>
        /// This method queries IP address related information.
        /// </summary>
        /// <returns>IP address information of the device.</returns>
        public string QueryIPAddress()
        {
            VerifySession();
            string queryIP = _queryIPAddress + "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryIP);
            _mbSession.FormattedIO.ReadBufferSize = 256;
            string info = _mbSession.FormattedIO.ReadUntilMatch('\n');
            // Read \n out.
            _mbSession.FormattedIO.ReadChar();
            QueryError();
            return info;
        }
        #endregion

        #region private functions

        /// <summary>
        /// This method sets up the tuner communications.
        /// </summary>
        /// <param name="resourceName">The resource name of the device to open.</param>
        private void OpenTunerSession(string resourceName)
        {
            if (_mbSession != null)
            {
                // Opening again replaces any existing session rather than leaking it.
                _mbSession.Dispose();
                _mbSession = null;
            }

            // Disposing the ResourceManager does not close the session it opened. _mbSession is
            // kept and is released in Dispose.
            using (ResourceManager rm = new ResourceManager())
            {
                // The 5000 ms is the timeout for opening the resource. It is separate from the I/O
                // timeout set below.
                _mbSession = (MessageBasedSession)rm.Open(resourceName, Ivi.Visa.AccessModes.None, 5000);
                if (_mbSession.HardwareInterfaceType == Ivi.Visa.HardwareInterfaceType.Tcp)
                {
                    // Over TCP, reads stop at the termination character, which defaults to newline
                    // in VISA.
                    _mbSession.TerminationCharacterEnabled = true;
                    _mbSession.TimeoutMilliseconds = _timeOutForLoop;
                }
                else if (_mbSession.HardwareInterfaceType == Ivi.Visa.HardwareInterfaceType.Serial)
                {
                    SerialSession serialSession = (SerialSession)_mbSession;
                    //Configure the serial communication
                    serialSession.BaudRate = 9600;
                    serialSession.DataBits = 8;
                    serialSession.Parity = Ivi.Visa.SerialParity.None;
                    serialSession.StopBits = Ivi.Visa.SerialStopBitsMode.One;
                    serialSession.FlowControl = Ivi.Visa.SerialFlowControlModes.None;
                    // Character 10 is line feed, the same "\n" that every command is terminated
                    // with and that ReadUntilMatch waits for.
                    serialSession.TerminationCharacter = 10;

                    // Configure communication timeout
                    serialSession.TimeoutMilliseconds = _timeOutForLoop;

                    //deal with read and write termination 
                    serialSession.WriteTermination = Ivi.Visa.SerialTerminationMethod.TerminationCharacter;
                    serialSession.ReadTermination = Ivi.Visa.SerialTerminationMethod.TerminationCharacter;
                    // Stale bytes from an earlier session are discarded before the first command,
                    // so the ID query reads only its own reply.
                    serialSession.FormattedIO.DiscardBuffers();
                    serialSession.FormattedIO.ReadBufferSize = 4096;
                    serialSession.FormattedIO.WriteBufferSize = 4096;

                }
            }
        }

        /// <summary>
        /// This method reads lines until the content enclosed in quotation marks has been received and returns it without the quotation marks.
        /// </summary>
        /// <param name="bufferSize">The read buffer size.</param>
        /// <param name="isCalibrationInfo">Whether the content is calibration information.</param>
        /// <returns>The received content.</returns>
        private string ReadContentWithQuotation(int bufferSize, bool isCalibrationInfo = false)
        {
            _mbSession.FormattedIO.ReadBufferSize = bufferSize;
            string grabString;
            string outString = string.Empty;
            char quotMatch = '"';
            int matchCount;
            Stopwatch loopWatch = new Stopwatch();
            loopWatch.Start();
            do
            {
                // Lines are read until two double quotes have been seen in total, which marks the
                // opening and closing quote of one reply. Each non-empty line is joined with a ","
                // so that values split across lines stay comma-separated.
                grabString = _mbSession.FormattedIO.ReadUntilMatch('\n');
                if (grabString.Length > 0)
                {
                    // Empty lines add nothing, so blank lines inside the block do not create empty
                    // fields.
                    outString = outString + grabString + ",";
                }
                matchCount = Regex.Matches(outString, quotMatch.ToString(CultureInfo.InvariantCulture)).Count;
                // The limit is checked after each line, so a single read that blocks longer can
                // still overrun it, up to the VISA timeout.
                if (loopWatch.ElapsedMilliseconds > _timeOutForLoop)
                {
                    throw new TimeoutException();
                }
            }
            while (matchCount < 2);
            // All quotes are removed, including any quotes inside the content.
            outString = outString.Replace("\"", string.Empty);
            if (isCalibrationInfo)
            {
                // For example, the lines "\"a,b" and "c\"" give "\"a,b,c\","; after the quotes are
                // removed this is "a,b,c,". The calibration form drops one character here, and the
                // other form drops two.
                outString = outString.Substring(0, outString.Length - 1);
            }
            else
            {
                outString = outString.Substring(0, outString.Length - 2);
            }
            return outString;
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private Complex[] ParseGammasString(string info, out List<double> lossList)
        {
            try
            {
                List<Complex> gammaList = new List<Complex>();
                lossList = new List<double>();
                if (info != null)
                {
                    string[] values = info.Split(',');
                    int length = values.Length;
                    // Each gamma occupies four fields: an unused leading field, magnitude, phase
                    // in degrees, and loss. For example, "1,0.5,90,0.2" gives gamma 0+0.5j and
                    // loss 0.2. Any trailing fields short of a full group of four are ignored.
                    int cnt = length / 4;

                    for (int i = 0; i < cnt; i++)
                    {
                        double magnitude = Convert.ToDouble(values[i * 4 + 1], CultureInfo.InvariantCulture);
                        double radianPhase = Convert.ToDouble(values[i * 4 + 2], CultureInfo.InvariantCulture) / 180 * Math.PI;
                        double loss;
                        // The tuner reports "nan" when no loss is known. This is stored as 0, so
                        // the loss list always has one entry per gamma.
                        if (!values[i * 4 + 3].Equals("nan"))
                        {
                            loss = Convert.ToDouble(values[i * 4 + 3], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            loss = 0;
                        }
                        lossList.Add(loss);
                        // Polar to rectangular: magnitude 0.5 at 90° gives approximately 0+0.5j,
                        // with a tiny real residue from cos(π/2).
                        Complex gamma = new Complex()
                        {
                            Real = magnitude * Math.Cos(radianPhase),
                            Imaginary = magnitude * Math.Sin(radianPhase)
                        };

                        gammaList.Add(gamma);
                    }
                }
                return gammaList.ToArray();
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse gammas from the command return value.", ex);
            }

        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private PhaseVswr[] ParseVswrString(string info)
        {
            try
            {
                List<PhaseVswr> phaseVswrList = new List<PhaseVswr>();
                // This extra quote strip matches the multi-line read path, where the quotes are
                // already gone, so in that case it only shortens the string by two more
                // characters.
                if (_nHarm > 1)
                {
                    info = info.Replace("\"", string.Empty);
                    info = info.Substring(0, info.Length - 2);
                }
                string[] values = info.Split(',');
                int length = values.Length;
                // The reply uses the same four-field grouping as GAMMA?: an unused field, VSWR,
                // phase, and a fourth value that is ignored here.
                int cnt = length / 4;
                if (info != null)
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        // Phase is kept in degrees here, unlike the gamma parser, which converts
                        // to radians.
                        PhaseVswr phaseVswr = new PhaseVswr()
                        {
                            Vswr = Convert.ToDouble(values[4 * i + 1], CultureInfo.InvariantCulture),
                            DegreePhase = Convert.ToDouble(values[4 * i + 2], CultureInfo.InvariantCulture)
                        };
                        phaseVswrList.Add(phaseVswr);
                    }
                }
                return phaseVswrList.ToArray();
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse PhaseVswrList from the command return value.", ex);
            }
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private MotorPosition[] ParsePositionsString(string info, int idx = 0)
        {
            try
            {
                // When idx is given, the position read is that axis's. Otherwise axes are numbered
                // from 1 in reply order. For example, "120,340" gives axis 1 = 120 and axis 2 = 340.
                string[] positions = info.Split(',');
                int length = positions.Length;
                List<MotorPosition> motors = new List<MotorPosition>();
                if (info != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        MotorPosition motor = new MotorPosition()
                        {
                            Axis = (short)(idx > 0 ? idx : i + 1),
                            Position = Convert.ToInt32(positions[i], CultureInfo.InvariantCulture),
                        };
                        motors.Add(motor);
                    }
                }
                return motors.ToArray();
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse Positions from the command return value.", ex);
            }
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private double[] ParseFrequencyString(string info)
        {
            try
            {
                List<double> freqs = new List<double>();
                if (info != null)
                {
                    string[] values = info.Split(',');
                    int length = values.Length;
                    for (int i = 0; i < length; i++)
                    {
                        double freq = Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
                        freqs.Add(freq);
                    }
                }

                return freqs.ToArray();
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse frequencies from the command return value.", ex);
            }
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private SParameters[] ParseSParameters(string info)
        {
            try
            {
                string[] sParamsStrs = info.Split(',');
                // Get rid of "\"nan,nan,nan,nan,nan,nan\"" or "\"nan,nan,nan,nan,nan,nan,nan,nan,nan\"" for no info being set.
                sParamsStrs = sParamsStrs.Skip(2).Take(sParamsStrs.Length - 2).ToArray();
                int length = sParamsStrs.Length;
                SParameters[] sParams = new SParameters[length];
                for (int i = 0; i < length; i++)
                {
                    string patternSpace = @"[\s]+";
                    Regex rs = new Regex(patternSpace);
                    // Runs of whitespace become commas so that the record can be split like the
                    // comma-separated replies.
                    string temp = rs.Replace(sParamsStrs[i], ",");
                    string[] sMagnitudePhase = temp.Split(',');
                    // Two leading items and one trailing item of each record are dropped. This
                    // leaves eight values: magnitude and phase for S11, S12, S21 and S22, in that
                    // order.
                    sMagnitudePhase = sMagnitudePhase.Skip(2).Take(sMagnitudePhase.Length - 3).ToArray();
                    double s11Magnitude = Convert.ToDouble(sMagnitudePhase[0], CultureInfo.InvariantCulture);
                    double s11Phase = Convert.ToDouble(sMagnitudePhase[1], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s12Magnitude = Convert.ToDouble(sMagnitudePhase[2], CultureInfo.InvariantCulture);
                    double s12Phase = Convert.ToDouble(sMagnitudePhase[3], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s21Magnitude = Convert.ToDouble(sMagnitudePhase[4], CultureInfo.InvariantCulture);
                    double s21Phase = Convert.ToDouble(sMagnitudePhase[5], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s22Magnitude = Convert.ToDouble(sMagnitudePhase[6], CultureInfo.InvariantCulture);
                    double s22Phase = Convert.ToDouble(sMagnitudePhase[7], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    sParams[i] = new SParameters()
                    {
                        S11 = new Complex { Real = s11Magnitude * Math.Cos(s11Phase), Imaginary = s11Magnitude * Math.Sin(s11Phase) },
                        S12 = new Complex { Real = s12Magnitude * Math.Cos(s12Phase), Imaginary = s12Magnitude * Math.Sin(s12Phase) },
                        S21 = new Complex { Real = s21Magnitude * Math.Cos(s21Phase), Imaginary = s21Magnitude * Math.Sin(s21Phase) },
                        S22 = new Complex { Real = s22Magnitude * Math.Cos(s22Phase), Imaginary = s22Magnitude * Math.Sin(s22Phase) },
                    };
                }
                return sParams;
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse S-parameters from the command return value.", ex);
            }
        }


        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private SParameters[] ParseFixtureBackSParameters(string info)
        {
            try
            {
                string[] sParamsStrs = info.Split(',');
                int length = sParamsStrs.Length;
                // Values include frequency and magnitude plus phase group.
                int cnt = length / 9;
                SParameters[] sParams = new SParameters[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    // Frequency(sParamsStrs[i * 9]) and reference plane values are ignored.
                    double s11Magnitude = Convert.ToDouble(sParamsStrs[9 * i + 1], CultureInfo.InvariantCulture);
                    double s11Phase = Convert.ToDouble(sParamsStrs[9 * i + 2], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s12Magnitude = Convert.ToDouble(sParamsStrs[9 * i + 3], CultureInfo.InvariantCulture);
                    double s12Phase = Convert.ToDouble(sParamsStrs[9 * i + 4], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s21Magnitude = Convert.ToDouble(sParamsStrs[9 * i + 5], CultureInfo.InvariantCulture);
                    double s21Phase = Convert.ToDouble(sParamsStrs[9 * i + 6], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    double s22Magnitude = Convert.ToDouble(sParamsStrs[9 * i + 7], CultureInfo.InvariantCulture);
                    double s22Phase = Convert.ToDouble(sParamsStrs[9 * i + 8], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    sParams[i] = new SParameters()
                    {
                        S11 = new Complex { Real = s11Magnitude * Math.Cos(s11Phase), Imaginary = s11Magnitude * Math.Sin(s11Phase) },
                        S12 = new Complex { Real = s12Magnitude * Math.Cos(s12Phase), Imaginary = s12Magnitude * Math.Sin(s12Phase) },
                        S21 = new Complex { Real = s21Magnitude * Math.Cos(s21Phase), Imaginary = s21Magnitude * Math.Sin(s21Phase) },
                        S22 = new Complex { Real = s22Magnitude * Math.Cos(s22Phase), Imaginary = s22Magnitude * Math.Sin(s22Phase) },
                    };
                }
                return sParams;
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse Fixture or Backport S-parameters from the command return value.", ex);
            }
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private Complex[] ParseTermSParameters(string info)
        {
            try
            {
                string[] sParamsStrs = info.Split(',');
                int length = sParamsStrs.Length;
                // Each termination entry is three fields: frequency, magnitude and phase in
                // degrees. For example, "2.4,0.1,45" gives about 0.0707+0.0707j.
                int cnt = length / 3;
                Complex[] sParams = new Complex[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    // Frequency(sParamsStrs[i * 3]) is ignored.
                    double magnitude = Convert.ToDouble(sParamsStrs[3 * i + 1], CultureInfo.InvariantCulture);
                    double phase = Convert.ToDouble(sParamsStrs[3 * i + 2], CultureInfo.InvariantCulture) * Math.PI / 180.0f;
                    sParams[i] = new Complex { Real = magnitude * Math.Cos(phase), Imaginary = magnitude * Math.Sin(phase) };
                }
                return sParams;
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse Termination S-parameters from the command return value.", ex);
            }
        }

        /// <summary>
        /// This method parses the return value from command over GPIB bus.
        /// </summary>
        private Calibration[] ParseCalibrationInfo(string info)
        {
            try
            {
                info = info.Replace("\"", string.Empty);
                // Get rid of the "," in the tail.
                info = info.Substring(0, info.Length - 1);
                string[] infoStrs = info.Split(',');
                // Get rid of file name, number of calibration files and data format.
                infoStrs = infoStrs.Skip(3).Take(infoStrs.Length - 3).ToArray();
                // Calibration files occupy three items. Two versions of calibration files are supported.
                // And NEW or OLD string where either NEW or OLD
                int length = infoStrs.Length / 3;
                // Parsing replaces the public CalibrationInfoList as a side effect, so every call
                // to QueryCurrentCalibrationInfo overwrites what was there.
                CalibrationInfoList = new List<Calibration>();
                for (int i = 0; i < length; i++)
                {
                    Calibration calibrationInfo = new Calibration()
                    {
                        Index = i,
                        Frequency = double.Parse(infoStrs[3 * i], CultureInfo.InvariantCulture),
                        NumberOfCalibrationPoints = int.Parse(infoStrs[3 * i + 1], CultureInfo.InvariantCulture),
                    };
                    CalibrationInfoList.Add(calibrationInfo);
                }
                return CalibrationInfoList.ToArray();
            }
            catch (Exception ex)
            when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                throw new ArgumentException("Unable to parse calibration information from the command return value.", ex);
            }
        }

        private void VerifySession()
        {
            // Every public call goes through this check, so any use after Dispose or after a
            // failed construction throws CustomTunerException rather than NullReferenceException.
            if (_mbSession == null)
            {
                throw new CustomTunerException("Tuner session is not initialized.\n");
            }
        }

        /// <summary>
        /// This method gets folders and files in current working folder.
        /// </summary>
        /// <returns>Folder and file list.</returns>
        private List<string> QueryCurrentWorkingDirectory()
        {
            VerifySession();
            string queryDir = _queryDir +
                                 "\n";
            _mbSession.FormattedIO.PrintfAndFlush(queryDir);
            // The directory list can be long, so it is read as a quoted block with a 6000-byte
            // buffer. Entries are split on commas, so a name that contains a comma comes back as
            // two entries.
            string info = ReadContentWithQuotation(6000);
            string[] results = info.Split(',');
            List<string> resultList = new List<string>(results);
            QueryError();
            return resultList;
        }

        #endregion

        #region finalizer

        /// <summary>
        /// The static constructor runs once per process, before the first instance is created.
        /// </summary>
        static AlsavexTunerXT()
        {
            TraceInit();
        }

        private static void TraceInit()
        {
            // Each process that loads the class adds a listener that writes to a new temporary
            // file. AutoFlush writes every trace line straight away, so nothing is lost if the
            // process ends abruptly.
            string traceFile = Path.GetTempFileName();
            Trace.Listeners.Add(new TextWriterTraceListener(traceFile));
            Trace.AutoFlush = true;
        }

        sealed class Finalizer
        {
            ~Finalizer()
            {
            }
        }

        private static readonly Finalizer finalizer = new Finalizer();
        #endregion
    }
}
