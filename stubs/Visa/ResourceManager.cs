// Stands in for the VISA .NET library: opens TCP socket and serial resources by their VISA names.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Ivi.Visa;

namespace NationalInstruments.Visa
{
    /// <summary>
    /// Opens sessions to resources named "TCPIP[n]::host::port::SOCKET" or "ASRL[device path]::INSTR".
    /// </summary>
    public class ResourceManager : IDisposable
    {
        private static readonly Regex TcpSocket = new Regex(@"^TCPIP\d*::([^:]+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);
        private static readonly Regex SerialInstrument = new Regex(@"^ASRL(.+)::INSTR$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Opens the resource. A TCP connection must be made within openTimeoutMilliseconds.
        /// </summary>
        public MessageBasedSession Open(string resourceName, AccessModes accessModes, int openTimeoutMilliseconds)
        {
            Match tcp = TcpSocket.Match(resourceName);
            if (tcp.Success)
            {
                TcpClient client = new TcpClient();
                try
                {
                    using (CancellationTokenSource cancel = new CancellationTokenSource(openTimeoutMilliseconds))
                    {
                        client.ConnectAsync(tcp.Groups[1].Value, int.Parse(tcp.Groups[2].Value, CultureInfo.InvariantCulture), cancel.Token)
                            .AsTask().GetAwaiter().GetResult();
                    }
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
                return new MessageBasedSession(HardwareInterfaceType.Tcp, client.GetStream(), client);
            }
            Match serial = SerialInstrument.Match(resourceName);
            if (serial.Success)
            {
                SerialPort port = new SerialPort(serial.Groups[1].Value);
                port.Open();
                return new SerialSession(port);
            }
            throw new ArgumentException("Unsupported resource name: " + resourceName, nameof(resourceName));
        }

        /// <summary>
        /// Sessions opened here stay open until they are disposed themselves.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
