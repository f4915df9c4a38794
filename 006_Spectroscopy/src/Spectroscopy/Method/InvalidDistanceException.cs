using System;
using System.Runtime.Serialization;

namespace Obrinex.Spectroscopy.Method
{
    /// <summary>
    /// Exception that signals an invalid distance.
    /// </summary>
    [Serializable]
    [DataContract(Name = "InvalidDistanceException", Namespace = "http://www.obrinex.com/spectroscopy/method")]
    public class InvalidDistanceException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public InvalidDistanceException()
        { }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="msg">exception message</param>
        public InvalidDistanceException(string msg) : base(msg)
        { }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">exception message</param>
        /// <param name="inner">inner exception</param>
        public InvalidDistanceException(string message, Exception inner) : base(message, inner)
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDistanceException"/> class.
        /// </summary>
        /// <param name="information">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="information"/> parameter is null.</exception>
        /// <exception cref="SerializationException">The class name is null or <see cref="Exception.HResult"/> is zero (0).</exception>
        protected InvalidDistanceException(SerializationInfo information, StreamingContext context) : base(information, context)
        {}
    }
}
