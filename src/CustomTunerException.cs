using System;

namespace NationalInstruments.ReferenceDesignLibraries.TalviVo
{
    /// <summary>
    /// This exception is thrown when the tuner reports an error or the driver rejects a call.
    /// </summary>
    public class CustomTunerException : Exception
    {
        /// <summary>
        /// This constructor creates the exception with a message.
        /// </summary>
        /// <param name="message">Specifies the message that describes the error.</param>
        public CustomTunerException(string message) : base(message)
        {
        }
    }
}
