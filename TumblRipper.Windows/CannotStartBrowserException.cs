using System;
using System.Runtime.Serialization;

namespace TumblRipper.Windows
{
    /// <summary>
    ///     The internal browser could not be started
    /// </summary>
    public class CannotStartBrowserException : Exception
    {
        /// <summary>
        ///     Normal constructor
        /// </summary>
        public CannotStartBrowserException()
        {
        }

        /// <summary>
        ///     Normal constructor
        /// </summary>
        /// <param name="message"></param>
        public CannotStartBrowserException(string message) : base(message)
        {
        }

        /// <summary>
        ///     Normal constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public CannotStartBrowserException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        ///     Normal constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected CannotStartBrowserException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
