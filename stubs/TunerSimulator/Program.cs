// Stands in for the Alsavex Microwave Tuner XT: starts TunerServer and serves until stopped.
// Usage: TunerSimulator [--port 5025] [--dir <folder>] [--idn <ID string>] [--firmware <version>]
using System;
using System.Globalization;
using System.Threading;

namespace TunerSimulator
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5025;
            string dir = ".";
            string idn = null;
            string firmware = "2.07";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--dir": dir = args[i + 1]; break;
                    case "--idn": idn = args[i + 1]; break;
                    case "--firmware": firmware = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            using (TunerServer server = new TunerServer(dir, port) { Idn = idn, Firmware = firmware })
            {
                server.Start();
                Console.WriteLine("Tuner stand-in listening on 127.0.0.1 port " + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
