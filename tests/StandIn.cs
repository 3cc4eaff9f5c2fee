using System;
using System.IO;
using NationalInstruments.ReferenceDesignLibraries.TalviVo;
using TunerSimulator;

namespace AlsavexTuner.Tests
{
    /// <summary>
    /// Starts the tuner stand-in in the test process on a free port, on the sample folder.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        protected StandIn(string idn = null, string firmware = "2.07")
        {
            Server = new TunerServer(Path.Combine(AppContext.BaseDirectory, "files")) { Idn = idn, Firmware = firmware };
            Server.Start();
        }

        protected TunerServer Server { get; }

        protected string Resource => "TCPIP0::127.0.0.1::" + Server.Port + "::SOCKET";

        protected AlsavexTunerXT Open(bool idnQuery = true, bool reset = true) => new AlsavexTunerXT(Resource, idnQuery, reset);

        public virtual void Dispose()
        {
            Server.Dispose();
        }
    }
}
