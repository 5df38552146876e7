// Stand-in for NI's NationalInstruments.Skyline.MessageBus.SkylineException, written from its callers in src/.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error reported by a Skyline component.
    /// </summary>
    public class SkylineException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class.
        /// </summary>
        /// <param name="message"> The error message. </param>
        public SkylineException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class.
        /// </summary>
        /// <param name="message"> The error message. </param>
        /// <param name="innerException"> The error that caused this one. </param>
        public SkylineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
