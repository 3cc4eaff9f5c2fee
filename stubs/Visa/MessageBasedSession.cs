// Stands in for the VISA .NET library: a message-based session over a byte stream.
using System;
using System.IO;
using System.Net.Sockets;
using Ivi.Visa;

namespace NationalInstruments.Visa
{
    /// <summary>
    /// A session that exchanges text messages with an instrument.
    /// </summary>
    public class MessageBasedSession : IDisposable
    {
        private readonly Stream _stream;
        private readonly IDisposable _connection;

        internal MessageBasedSession(HardwareInterfaceType hardwareInterfaceType, Stream stream, IDisposable connection)
        {
            HardwareInterfaceType = hardwareInterfaceType;
            _stream = stream;
            _connection = connection;
            FormattedIO = new FormattedIO(stream, DiscardInput);
        }

        /// <summary>
        /// Gets the interface the session runs over.
        /// </summary>
        public HardwareInterfaceType HardwareInterfaceType { get; }

        /// <summary>
        /// Gets and sets whether reads end at the termination character. It is kept only:
        /// FormattedIO reads always end at the character they are given.
        /// </summary>
        public bool TerminationCharacterEnabled { get; set; }

        /// <summary>
        /// Gets and sets the read timeout. A read that waits longer throws.
        /// </summary>
        public int TimeoutMilliseconds
        {
            get => _stream.ReadTimeout;
            set => _stream.ReadTimeout = value;
        }

        /// <summary>
        /// Gets the formatted reads and writes of the session.
        /// </summary>
        public FormattedIO FormattedIO { get; }

        /// <summary>
        /// Drops what the connection has received and not yet been read.
        /// </summary>
        internal virtual void DiscardInput()
        {
            NetworkStream network = (NetworkStream)_stream;
            byte[] scratch = new byte[256];
            while (network.DataAvailable && network.Read(scratch, 0, scratch.Length) > 0)
            {
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
