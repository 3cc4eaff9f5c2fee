// Stands in for the VISA .NET library: a message-based session over a serial line.
using System.IO.Ports;
using Ivi.Visa;

namespace NationalInstruments.Visa
{
    /// <summary>
    /// A session on a serial port. Settings that the port has are applied to it.
    /// </summary>
    public class SerialSession : MessageBasedSession
    {
        private readonly SerialPort _port;

        internal SerialSession(SerialPort port)
            : base(HardwareInterfaceType.Serial, port.BaseStream, port)
        {
            _port = port;
        }

        public int BaudRate
        {
            get => _port.BaudRate;
            set => _port.BaudRate = value;
        }

        public short DataBits
        {
            get => (short)_port.DataBits;
            set => _port.DataBits = value;
        }

        public SerialParity Parity
        {
            get => (SerialParity)_port.Parity;
            set => _port.Parity = (Parity)value;
        }

        public SerialStopBitsMode StopBits
        {
            get => (SerialStopBitsMode)_port.StopBits;
            set => _port.StopBits = (StopBits)value;
        }

        public SerialFlowControlModes FlowControl
        {
            get => (SerialFlowControlModes)_port.Handshake;
            set => _port.Handshake = (Handshake)value;
        }

        /// <summary>
        /// Gets and sets the termination character. It is kept only: FormattedIO reads always end
        /// at the character they are given, and writes send the text as given.
        /// </summary>
        public byte TerminationCharacter { get; set; }

        /// <summary>
        /// Gets and sets how writes end. It is kept only, as TerminationCharacter is.
        /// </summary>
        public SerialTerminationMethod WriteTermination { get; set; }

        /// <summary>
        /// Gets and sets how reads end. It is kept only, as TerminationCharacter is.
        /// </summary>
        public SerialTerminationMethod ReadTermination { get; set; }

        internal override void DiscardInput()
        {
            _port.DiscardInBuffer();
        }
    }
}
