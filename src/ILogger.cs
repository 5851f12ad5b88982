using System;

namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// Receives the notes, errors and exceptions of the server; a null logger means no logging.
    /// </summary>
    public interface ILogger
    {
        void LogNote(string source, string text);

        void LogError(string source, string text);

        void LogException(string source, string text, Exception e);

        void WriteToEventLog(string text);
    }
}
