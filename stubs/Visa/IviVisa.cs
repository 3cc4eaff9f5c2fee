// Stands in for the VISA .NET library: the Ivi.Visa enumerations, with only the values the driver names.
namespace Ivi.Visa
{
    /// <summary>
    /// Access modes for opening a resource.
    /// </summary>
    public enum AccessModes
    {
        None = 0
    }

    /// <summary>
    /// The interface a session runs over.
    /// </summary>
    public enum HardwareInterfaceType
    {
        Tcp,
        Serial
    }

    /// <summary>
    /// Serial parity. The value is that of System.IO.Ports.Parity.
    /// </summary>
    public enum SerialParity
    {
        None = 0
    }

    /// <summary>
    /// Serial stop bits. The value is that of System.IO.Ports.StopBits.
    /// </summary>
    public enum SerialStopBitsMode
    {
        One = 1
    }

    /// <summary>
    /// Serial flow control. The value is that of System.IO.Ports.Handshake.
    /// </summary>
    public enum SerialFlowControlModes
    {
        None = 0
    }

    /// <summary>
    /// How a serial read or write ends.
    /// </summary>
    public enum SerialTerminationMethod
    {
        TerminationCharacter
    }
}
