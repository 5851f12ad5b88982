using System;
using System.Globalization;
using System.IO;

namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// Appends one time-stamped line per call to NAME.log in the system temp folder. Calls from
    /// several threads are serialized, so lines never interleave.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly object m_lock = new object();
        private readonly string m_strPath;

        public FileLogger(string name)
        {
            m_strPath = Path.Combine(Path.GetTempPath(), name + ".log");
        }

        public void LogNote(string source, string text)
        {
            Write("NOTE", source, text);
        }

        public void LogError(string source, string text)
        {
            Write("ERROR", source, text);
        }

        public void LogException(string source, string text, Exception e)
        {
            Write("EXCEPTION", source, text + " " + e);
        }

        /// <summary>
        /// There is no event log on every system, so these lines go to the same file.
        /// </summary>
        public void WriteToEventLog(string text)
        {
            Write("EVENT", "EventLog", text);
        }

        private void Write(string kind, string source, string text)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}",
                DateTime.Now, kind, source, text, Environment.NewLine);
            lock (m_lock)
            {
                using (FileStream stream = new FileStream(m_strPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(line);
                }
            }
        }
    }
}
