using System;

namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// The exception that is thrown when the stylesheet cannot be loaded.
    /// </summary>
    [Serializable]
    public class StylesheetTrafoException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StylesheetTrafoException" /> class.
        /// </summary>
        /// <param name="message">A message that explains what caused the exception.</param>
        public StylesheetTrafoException(string message)
            : base(message)
        { }
    }
}
