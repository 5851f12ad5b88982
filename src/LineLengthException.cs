using System;

namespace torneTec.TargetLink.Xcg
{
    /// <summary>
    /// The exception that is thrown when there is an unexpected situation during line length processing.
    /// </summary>
    [Serializable]
    public class LineLengthException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LineLengthException" /> class.
        /// </summary>
        public LineLengthException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineLengthException" /> class.
        /// </summary>
        /// <param name="message">A message that explains what caused the exception.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public LineLengthException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineLengthException" /> class.
        /// </summary>
        /// <param name="message">A message that explains what caused the exception.</param>
        public LineLengthException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineLengthException" /> class.
        /// </summary>
        /// <param name="info">Holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">Contains contextual information about the source or destination.</param>
        protected LineLengthException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
