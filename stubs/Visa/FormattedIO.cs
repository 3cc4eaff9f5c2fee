// Stands in for the VISA .NET library: text reads and writes on a session's byte stream.
using System;
using System.IO;
using System.Text;

namespace NationalInstruments.Visa
{
    /// <summary>
    /// Formatted I/O of a message-based session. One byte is one character.
    /// </summary>
    public class FormattedIO
    {
        private readonly Stream _stream;
        private readonly Action _discardInput;
        private byte[] _readBuffer = Array.Empty<byte>();
        private int _readStart;
        private int _readEnd;

        internal FormattedIO(Stream stream, Action discardInput)
        {
            _stream = stream;
            _discardInput = discardInput;
        }

        /// <summary>
        /// Gets and sets how many bytes one read from the connection takes at most.
        /// </summary>
        public int ReadBufferSize { get; set; } = 4096;

        /// <summary>
        /// Gets and sets how many bytes one write to the connection sends at most.
        /// </summary>
        public int WriteBufferSize { get; set; } = 4096;

        /// <summary>
        /// Writes the text as given and flushes it.
        /// </summary>
        public void PrintfAndFlush(string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            for (int offset = 0; offset < bytes.Length; offset += WriteBufferSize)
            {
                _stream.Write(bytes, offset, Math.Min(WriteBufferSize, bytes.Length - offset));
            }
            _stream.Flush();
        }

        /// <summary>
        /// Reads up to the given character and returns what came before it. The character is
        /// consumed and not returned.
        /// </summary>
        public string ReadUntilMatch(char ch)
        {
            StringBuilder text = new StringBuilder();
            for (char next = ReadChar(); next != ch; next = ReadChar())
            {
                text.Append(next);
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads one character.
        /// </summary>
        public char ReadChar()
        {
            if (_readStart == _readEnd)
            {
                if (_readBuffer.Length != ReadBufferSize)
                {
                    _readBuffer = new byte[ReadBufferSize];
                }
                _readStart = 0;
                _readEnd = _stream.Read(_readBuffer, 0, _readBuffer.Length);
                if (_readEnd == 0)
                {
                    throw new IOException("The connection was closed.");
                }
            }
            return (char)_readBuffer[_readStart++];
        }

        /// <summary>
        /// Drops the input that has not been read yet.
        /// </summary>
        public void DiscardBuffers()
        {
            _readStart = _readEnd = 0;
            _discardInput();
        }
    }
}
