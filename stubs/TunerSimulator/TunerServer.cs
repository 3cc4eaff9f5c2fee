// Stands in for the Alsavex Microwave Tuner XT, a device these machines lack: a plain TCP server on
// 127.0.0.1 that answers the driver's commands as shared/TUNER-PROTOCOL.md says, with that file's
// plain model of the tuner. One device, its state kept across connections, one connection at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TunerSimulator
{
    public sealed class TunerServer : IDisposable
    {
        private const string CommandError = "-100,\"Command error\"";
        private const string MissingParameter = "-109,\"Missing parameter\"";
        private const string OutOfRange = "-222,\"Data out of range\"";
        private const string FileNotFound = "-256,\"File name not found\"";
        // Axis 1, the carriage, sets the phase in hundredths of a degree; axis 2, the probe, the
        // magnitude in ten-thousandths.
        private static readonly int[] AxisMax = { 36000, 9900 };

        private readonly string _dir;
        private readonly TcpListener _listener;
        private readonly Queue<string> _errors = new Queue<string>();
        private readonly int[] _positions = new int[2];
        private readonly PortSetting _fixture = new PortSetting(".s2p", 0, 0, 1, 0, 1, 0, 0, 0);
        private readonly PortSetting _backPort = new PortSetting(".s2p", 0, 0, 1, 0, 1, 0, 0, 0);
        private readonly PortSetting _termination = new PortSetting(".s1p", 0, 0);
        private double _frequency = 1;
        private int _harmonics = 1;
        private string _calibration = string.Empty;
        private TcpClient _client;

        public TunerServer(string dir, int port = 0)
        {
            _dir = dir;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The reply to *IDN?; null gives the stand-in's own ID with Firmware.</summary>
        public string Idn { get; set; }

        public string Firmware { get; set; } = "2.07";

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            _client?.Dispose();
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    _client = _listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                string localAddress = ((IPEndPoint)_client.Client.LocalEndPoint).Address.ToString();
                try
                {
                    using (_client)
                    using (StreamReader reader = new StreamReader(_client.GetStream(), Encoding.Latin1))
                    using (StreamWriter writer = new StreamWriter(_client.GetStream(), Encoding.Latin1))
                    {
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        {
                            writer.Write(Execute(line, localAddress));
                            writer.Flush();
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The client went away; serve the next one.
                }
            }
        }

        /// <summary>Carries out one command line and returns its reply, "" for none.</summary>
        private string Execute(string line, string localAddress)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            string[] args = words.Skip(1).ToArray();
            switch (words[0].ToUpperInvariant())
            {
                case "*IDN?":
                    return Line(Idn ?? "Alsavex Microwave,XT-982,SIM-0001," + Firmware);
                case "*OPC?":
                    return Line("1");
                case "SYST:ERR?":
                    return Line(_errors.Count > 0 ? _errors.Dequeue() : "0,\"No Error\"");
                case "SYST:VER?":
                    return Line("Ver " + Firmware);
                case "IP?":
                    return Line(localAddress) + Line(string.Empty);
                case "CLEAR":
                    _errors.Clear();
                    _frequency = 1;
                    _harmonics = 1;
                    _calibration = string.Empty;
                    _backPort.Clear();
                    return string.Empty;
                case "INIT":
                    Home(args);
                    return string.Empty;
                case "STOP":
                    return string.Empty;
                case "POS":
                    Move(args);
                    return string.Empty;
                case "POS?":
                    return Line(QueryPositions(args));
                case "TUNE":
                    if (Numbers(args, 2) is double[] gamma)
                    {
                        Tune(gamma[0], gamma[1]);
                    }
                    return string.Empty;
                case "TUNE:VSWR":
                    if (Numbers(args, 2) is double[] vswr)
                    {
                        Tune(vswr[0] >= 1 ? (vswr[0] - 1) / (vswr[0] + 1) : -1, vswr[1]);
                    }
                    return string.Empty;
                case "FREQ":
                    SetFrequency(args);
                    return string.Empty;
                case "FREQ?":
                    return Line(string.Join(",", Enumerable.Range(1, _harmonics).Select(k => Format(k * _frequency))));
                case "VSWR?":
                    return LineOrBlock(HarmonicRecords(args, k => string.Join(",", k, Format(Vswr), Format(Phase(k)), Loss)));
                case "GAMMA?":
                    return LineOrBlock(HarmonicRecords(args, k => string.Join(",", k, Format(Magnitude), Format(Phase(k)), Loss)));
                case "SPAR?":
                    return QuerySParameters(args);
                case "CALIB":
                    if (args.Length == 0)
                    {
                        _errors.Enqueue(MissingParameter);
                    }
                    else if (FileExists(args[0], ".tun"))
                    {
                        _calibration = args[0];
                    }
                    return string.Empty;
                case "CALIB?":
                    return Line(_calibration);
                case "CALINFO?":
                    return QueryCalibrationInfo(args.Length > 0 ? args[0] : _calibration);
                case "STATUS?":
                    bool calibrated = _calibration.Length > 0
                        && ReadCalibrations(_calibration).Any(calibration => Math.Abs(calibration[0] - _frequency) < 1e-9);
                    return Line(calibrated ? "0" : "1");
                case "FIXTURE":
                    Configure(_fixture, args);
                    return string.Empty;
                case "FIXTURE?":
                    return Line(_fixture.Name);
                case "FIXTURE:SPAR?":
                    return QueryPortValues(_fixture, args);
                case "BACK":
                    Configure(_backPort, args);
                    return string.Empty;
                case "BACK?":
                    return Line(_backPort.Name);
                case "BACK:SPAR?":
                    return QueryPortValues(_backPort, args);
                case "TERM":
                    Configure(_termination, args);
                    return string.Empty;
                case "TERM?":
                    return Line(_termination.Name);
                case "TERM:SPAR?":
                    return QueryPortValues(_termination, args);
                case "DIR?":
                    return Block(Directory.GetFileSystemEntries(_dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
                default:
                    _errors.Enqueue(CommandError);
                    return string.Empty;
            }
        }

        private static string Line(string text) => text + "\n";

        /// <summary>A quoted block: the first record opens the quote, a line of its own closes it.</summary>
        private static string Block(IEnumerable<string> records) => "\"" + string.Join("\n", records) + "\n\"\n";

        private string LineOrBlock(List<string> records) =>
            _harmonics > 1 ? Block(records) : Line(records.FirstOrDefault() ?? string.Empty);

        private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

        private double Magnitude => _positions[1] / 10000.0;

        private double Vswr => (1 + Magnitude) / (1 - Magnitude);

        /// <summary>The phase of gamma at harmonic k, in degrees, wrapped to -180..180.</summary>
        private double Phase(int k)
        {
            double phase = k * _positions[0] / 100.0 % 360;
            return phase > 180 ? phase - 360 : phase;
        }

        private string Loss => _termination.IsSet
            ? (10 * Math.Log10(1 / (1 - Magnitude * Magnitude))).ToString("0.0000", CultureInfo.InvariantCulture)
            : "nan";

        /// <summary>Parses count numbers, queueing -109 or -222 and giving null where that fails.</summary>
        private double[] Numbers(string[] args, int count)
        {
            if (args.Length < count)
            {
                _errors.Enqueue(MissingParameter);
                return null;
            }
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    _errors.Enqueue(OutOfRange);
                    return null;
                }
            }
            return values;
        }

        /// <summary>Parses a whole number in first..last, queueing -222 and giving null where that fails.</summary>
        private int? Index(string arg, int first, int last)
        {
            if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= first && value <= last)
            {
                return value;
            }
            _errors.Enqueue(OutOfRange);
            return null;
        }

        /// <summary>One record per active harmonic, or for harmonic args[0] alone.</summary>
        private List<string> HarmonicRecords(string[] args, Func<int, string> record)
        {
            if (args.Length == 0)
            {
                return Enumerable.Range(1, _harmonics).Select(record).ToList();
            }
            int? k = Index(args[0], 1, _harmonics);
            return k.HasValue ? new List<string> { record(k.Value) } : new List<string>();
        }

        private void Home(string[] args)
        {
            if (args.Length == 0)
            {
                Array.Clear(_positions);
            }
            else if (Index(args[0], 1, AxisMax.Length) is int axis)
            {
                _positions[axis - 1] = 0;
            }
        }

        private void Move(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 != 0)
            {
                _errors.Enqueue(MissingParameter);
                return;
            }
            int[] moved = (int[])_positions.Clone();
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!(Index(args[i], 1, AxisMax.Length) is int axis) || !(Index(args[i + 1], 0, AxisMax[axis - 1]) is int position))
                {
                    return;
                }
                moved[axis - 1] = position;
            }
            moved.CopyTo(_positions, 0);
        }

        private string QueryPositions(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Join(",", _positions);
            }
            int? axis = Index(args[0], 1, AxisMax.Length);
            return axis.HasValue ? Format(_positions[axis.Value - 1]) : string.Empty;
        }

        /// <summary>Moves the axes to the gamma of that magnitude and phase in degrees.</summary>
        private void Tune(double magnitude, double phase)
        {
            if (magnitude < 0 || magnitude > 0.99)
            {
                _errors.Enqueue(OutOfRange);
                return;
            }
            _positions[0] = (int)Math.Round((phase % 360 + 360) % 360 * 100);
            _positions[1] = (int)Math.Round(magnitude * 10000);
        }

        private void SetFrequency(string[] args)
        {
            if (!(Numbers(args, 2) is double[] values))
            {
                return;
            }
            if (values[0] <= 0 || values[1] < 1 || values[1] > 4 || values[1] != Math.Floor(values[1]))
            {
                _errors.Enqueue(OutOfRange);
                return;
            }
            _frequency = values[0];
            _harmonics = (int)values[1];
        }

        /// <summary>The tuner's own two-port: S11 = S22 = gamma, S12 = S21 = sqrt(1-|gamma|^2) at 0 degrees.</summary>
        private string QuerySParameters(string[] args)
        {
            List<string> records = new List<string>();
            if (args.Length == 0)
            {
                _errors.Enqueue(MissingParameter);
            }
            else if (Index(args[0], 0, _harmonics) is int index)
            {
                string through = Format(Math.Sqrt(1 - Magnitude * Magnitude));
                foreach (int k in index == 0 ? Enumerable.Range(1, _harmonics) : new[] { index })
                {
                    string reflection = Format(Magnitude) + " " + Format(Phase(k));
                    records.Add(string.Join(" ", k, Format(k * _frequency), reflection, through, 0, through, 0, reflection, Loss));
                }
            }
            records.Insert(0, records.Count + ",MA");
            return Block(records);
        }

        private string QueryCalibrationInfo(string file)
        {
            List<string> records = new List<string>();
            if (FileExists(file, ".tun"))
            {
                records.AddRange(ReadCalibrations(file).Select(calibration =>
                    string.Join(",", Format(calibration[0]), Format(calibration[1]), "NEW")));
            }
            records.Insert(0, string.Join(",", file, records.Count, "MA"));
            return Block(records);
        }

        /// <summary>The .tun lines of the stand-in's plain form: frequency in GHz, number of points.</summary>
        private IEnumerable<double[]> ReadCalibrations(string file) =>
            File.ReadAllLines(Path.Combine(_dir, file)).Where(line => line.Trim().Length > 0).Select(ParseNumbers);

        private static double[] ParseNumbers(string line) =>
            line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>True when the folder holds the file with that extension, else queues -256.</summary>
        private bool FileExists(string file, string extension)
        {
            if (file.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(_dir, file)))
            {
                return true;
            }
            _errors.Enqueue(FileNotFound);
            return false;
        }

        /// <summary>FIXTURE, BACK and TERM: no argument clears, one names a file, more set harmonic k.</summary>
        private void Configure(PortSetting setting, string[] args)
        {
            if (args.Length == 0)
            {
                setting.Clear();
            }
            else if (args.Length == 1)
            {
                if (FileExists(args[0], setting.Extension))
                {
                    setting.Clear();
                    setting.Name = args[0];
                    setting.File = ReadTouchstone(args[0]);
                }
            }
            else if (Numbers(args, setting.Through.Length + 1) is double[] values && Index(args[0], 1, _harmonics) is int k)
            {
                setting.Harmonics[k - 1] = values.Skip(1).ToArray();
            }
        }

        /// <summary>
        /// Touchstone rows, frequency first, values as magnitude/angle in the replies' order: an .s2p
        /// row holds S11 S21 S12 S22 and is given back as S11 S12 S21 S22.
        /// </summary>
        private List<double[]> ReadTouchstone(string file)
        {
            int[] order = file.EndsWith(".s2p", StringComparison.OrdinalIgnoreCase)
                ? new[] { 0, 1, 2, 5, 6, 3, 4, 7, 8 }
                : new[] { 0, 1, 2 };
            return File.ReadAllLines(Path.Combine(_dir, file))
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith('!') && !line.StartsWith('#'))
                .Select(line =>
                {
                    double[] numbers = ParseNumbers(line);
                    return order.Select(i => numbers[i]).ToArray();
                })
                .ToList();
        }

        /// <summary>FIXTURE:SPAR?, BACK:SPAR? and TERM:SPAR?: per harmonic "f,values", or harmonic k's line alone.</summary>
        private string QueryPortValues(PortSetting setting, string[] args)
        {
            List<string> records = HarmonicRecords(args, k =>
                string.Join(",", new[] { k * _frequency }.Concat(setting.Values(k, k * _frequency)).Select(Format)));
            return args.Length == 0 ? Block(records) : Line(records.FirstOrDefault() ?? string.Empty);
        }

        /// <summary>A fixture, back port or termination: from a file, per harmonic, or none set.</summary>
        private sealed class PortSetting
        {
            public PortSetting(string extension, params double[] through)
            {
                Extension = extension;
                Through = through;
            }

            public string Extension { get; }

            /// <summary>The values while none are set: a through, or a termination of 0.</summary>
            public double[] Through { get; }

            public string Name { get; set; } = string.Empty;

            public List<double[]> File { get; set; }

            public double[][] Harmonics { get; private set; } = new double[4][];

            public bool IsSet => Name.Length > 0 || Harmonics.Any(values => values != null);

            /// <summary>Harmonic k's values: set for k, else the file's row nearest the frequency, else none set.</summary>
            public double[] Values(int k, double frequency) =>
                Harmonics[k - 1]
                ?? File?.OrderBy(row => Math.Abs(row[0] - frequency)).FirstOrDefault()?.Skip(1).ToArray()
                ?? Through;

            public void Clear()
            {
                Name = string.Empty;
                File = null;
                Harmonics = new double[4][];
            }
        }
    }
}
