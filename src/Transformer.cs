/*
 * Runs XSLT transformations of XML text into output files on worker objects that wait in a shared
 * pool. InitializeTransformer loads the stylesheet once and derives the output encoding from it,
 * then pushes the instance onto the pool stack and signals the push event; DoXmlTrafo, run after
 * FileName and XmlBuffer are set, converts the buffer and puts the instance back. Conversion reads
 * the XML through the reader settings built by SetSchemata, transforms it, and either writes the
 * result straight to the file or passes it through TlCLineLengthPostProcessor first. Problems go
 * to the message server and the logger, and the output path is checked to stay inside
 * OutputBaseDir.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using torneTec.TargetLink.StylesheetTransformer;

namespace torneTec.TargetLink.Xcg
{
    /// <summary>
    /// Per-run input such as the file name, XML text and line settings lives in fields, so an
    /// instance handles one file between leaving the pool and DoXmlTrafo pushing it back.
    /// </summary>
    public class Transformer
    {
        /// <summary>
        /// Compiled once by InitializeTransformer and reused for every file this instance converts.
        /// </summary>
        private XslCompiledTransform xslt = null;
        /// <summary>
        /// Encoding of the output files, taken from the stylesheet's output settings and, for the
        /// Unicode code pages handled there, replaced by a variant without byte order mark.
        /// </summary>
        private Encoding outputEncoding = null;
        /// <summary>
        /// Null until SetSchemata runs; rebuilt only when the schema values change.
        /// </summary>
        private XmlReaderSettings xmlSettings = null;

        private string m_strName;
        private string m_strFile;
        private string m_strXml;
        private int m_iNumber;
        private bool m_bWithLineLen;
        private ManualResetEvent m_ev;
        /// <summary>
        /// Indent string; only its length is passed on, as blanks per indentation level.
        /// </summary>
        private string m_strTab;
        private string m_Code;
        private string m_TLUri;
        private string m_Config;
        private int m_iLineLength;
        private int m_iMaximumIndent;
        private string m_strOutputBaseDir;
        private Exception m_raisedException;
        private ThreadSaveMessageServer m_messageServer;
        private ILogger m_logger;
        /// <summary>
        /// Shared with the other transformers; PushToPool adds this instance whenever it becomes
        /// free.
        /// </summary>
        private Stack m_transformerPool;
        private AutoResetEvent m_transformerPushEvent;

        /// <summary>
        /// The transformer reports its problems to messageServer and logger (null: no log), and
        /// pushes itself onto transformerPool, setting transformerPushEvent, whenever it is free.
        /// </summary>
        public Transformer(int index, ManualResetEvent doneEvent, string styleSheet, ThreadSaveMessageServer messageServer,
                           ILogger logger, Stack transformerPool, AutoResetEvent transformerPushEvent)
        {
            m_strFile = String.Empty;
            m_strOutputBaseDir = String.Empty;
            m_strXml = String.Empty;
            m_strTab = string.Empty;
            m_Code = string.Empty;
            
            m_iNumber = index;
            m_ev = doneEvent;
            m_strName = styleSheet;
            // Line-length processing is on unless the caller turns it off.
            m_bWithLineLen = true;
            m_messageServer = messageServer;
            m_logger = logger;
            m_transformerPool = transformerPool;
            m_transformerPushEvent = transformerPushEvent;

            m_TLUri = string.Empty;
            m_Config = string.Empty;
            // Defaults: 100 columns and at most 14 indentation levels.
            m_iLineLength = 100;
            m_iMaximumIndent = 14;
        }
        
        public string StyleSheetName
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        public string FileName
        {
            get { return m_strFile; }
            set { m_strFile = value; }
        }

        public string XmlBuffer
        {
            get { return m_strXml; }
            set { m_strXml = value; }
        }

        /// <summary>
        /// Folder the output file name is joined to; the output must stay inside it.
        /// </summary>
        public string OutputBaseDir
        {
            get { return m_strOutputBaseDir; }
            set { m_strOutputBaseDir = value; }
        }

        /// <summary>
        /// The exception that ended the initialization, or null when the transformer is usable.
        /// </summary>
        public Exception RaisedException
        {
            get { return m_raisedException; }
        }

        public int TransformerNumber
        {
            get { return m_iNumber; }
            set { m_iNumber = value; }
        }

        public bool TransformWithLineLengthProcessing
        {
            get { return m_bWithLineLen; }
            set { m_bWithLineLen = value; }
        }

        public ManualResetEvent DoneEvent
        {
            get { return m_ev; }
            set { m_ev = value; }
        }

        public string Tab
        {
            get { return m_strTab; }
            set { m_strTab = value; }
        }

        /// <summary>
        /// The three schema values are read-only here and change only through SetSchemata.
        /// </summary>
        public string CodeSchema
        {
            get { return m_Code; }
        }

        public string TLUri
        {
            get { return m_TLUri; }
        }

        public string ConfigSchema
        {
            get { return m_Config; }
        }

        public int LineLength
        {
            get { return m_iLineLength; }
            set { m_iLineLength = value; }
        }

        public int MaxIndent
        {
            get { return m_iMaximumIndent; }
            set { m_iMaximumIndent = value; }
        }

        /// <summary>
        /// Builds the XmlReaderSettings for later conversions: schema validation when all three
        /// values are given, no validation otherwise; values equal to the stored ones keep the
        /// existing settings.
        /// </summary>
        public void SetSchemata(string uri, string code, string config)
        {
            if ((xmlSettings != null) &&
                (TLUri == uri) &&
                (CodeSchema == code) &&
                (ConfigSchema == config))
            {
                // no need to create new XmlReaderSetting object
            }
            else
            {
                // If any value is missing, all three stored values are cleared, so a later call
                // with a full set always differs and builds the schema settings.
                if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(config) || string.IsNullOrEmpty(uri))
                {
                    // Disable validation.
                    m_Code = "";
                    m_Config = "";
                    m_TLUri = "";
                    xmlSettings = new XmlReaderSettings();
                    xmlSettings.ValidationType = ValidationType.None;
                }
                else
                {
                    // Cleared first, so that after a schema set failed to build, the next call
                    // with the same values builds it again instead of keeping the old settings.
                    xmlSettings = null;
                    m_Code = code;
                    m_Config = config;
                    m_TLUri = uri;

                    // Set the validation settings.
                    XmlSchemaSet schemaSet = new XmlSchemaSet();
                    // Both schemas are loaded under the same target namespace; an error while
                    // loading one passes to the caller and leaves xmlSettings null.
                    schemaSet.Add(TLUri, CodeSchema);
                    schemaSet.Add(TLUri, ConfigSchema);

                    xmlSettings = new XmlReaderSettings();
                    xmlSettings.ValidationType = ValidationType.Schema;
                    xmlSettings.Schemas = schemaSet;
                    // The callback turns the first validation message into a reported problem and
                    // an exception.
                    xmlSettings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
                }
            }
        }

        /// <summary>
        /// Work item of the pool: an exception that escapes the initialization is kept in
        /// RaisedException, and the transformer is still made available.
        /// </summary>
        public void InitializeTransformerNoException(object unused)
        {
            // A failed InitializeTransformer throws before its own push, so the push in the catch
            // below is what makes the instance available with RaisedException set.
            try
            {
                InitializeTransformer(unused);
            }
            catch (Exception e)
            {
                m_raisedException = e;
                PushToPool();
            }
        }

        public void InitializeTransformer(object unused)
        {

            bool bDoLog = false;
            // Each caught exception's text is appended to this header, and the combined text is
            // logged and thrown.
            string strLogText = "Error occurred while initializing Transformer\n";

            System.Diagnostics.Trace.WriteLine(string.Format("Transformer: {0} Starting", TransformerNumber));
            XsltSettings settings = new XsltSettings();
            // Lets the stylesheet read further files through document(); XmlUrlResolver resolves
            // those as well as any imports and includes.
            settings.EnableDocumentFunction = true;
            xslt = new XslCompiledTransform();
            try
            {
               xslt.Load(StyleSheetName, settings, new XmlUrlResolver());
                // Taken from the stylesheet's xsl:output settings.
                outputEncoding = xslt.OutputSettings.Encoding;
                // replace default encoding with defined one, (no default used by .Net1.0)
                switch (outputEncoding.CodePage)
                {
                    case (65001):
                        outputEncoding = new UTF8Encoding(false);
                        break;
                    case (1200):
                        outputEncoding = new UnicodeEncoding(false, false);
                        break;
                    case (1201):
                        outputEncoding = new UnicodeEncoding(true, false);
                        break;
                    case (12000):
                        outputEncoding = new UTF32Encoding(false, false);
                        break;
                    case (12001):
                        outputEncoding = new UTF32Encoding(true, false);
                        break;
                }
                // The trace records whether output files will begin with a byte order mark.
                if (0 < outputEncoding.GetPreamble().Length)
                {
                    System.Diagnostics.Trace.WriteLine(
                        string.Format("Using {0} encoding (WITH Preamble = Byte-Order-Mark)", 
                        outputEncoding.BodyName)
                       );
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(
                        string.Format("Using {0} encoding (-NO- Preamble = Byte-Order-Mark)", 
                        outputEncoding.BodyName)
                       );
                }
            }
            catch (ArgumentNullException ane)
            {
                bDoLog = true;
                strLogText += ane.ToString();
            }
            catch (XsltException xe)
            {
                bDoLog = true;
                strLogText += xe.ToString();
            }
            catch (FileNotFoundException fnfe)
            {
                bDoLog = true;
                strLogText += fnfe.ToString();
            }
            catch (DirectoryNotFoundException dnfe)
            {
                bDoLog = true;
                strLogText += dnfe.ToString();
            }
            catch (System.Net.WebException we)
            {
                bDoLog = true;
                strLogText += we.ToString();
            }
            catch (UriFormatException ufe)
            {
                bDoLog = true;
                strLogText += ufe.ToString();
            }
            catch (XmlException xmle)
            {
                bDoLog = true;
                strLogText += xmle.ToString();
            }
            // A failed load is logged and thrown, so the instance is never pushed with xslt left
            // unloaded; InitializeTransformerNoException keeps the exception for the FILE command.
            if (bDoLog)
            {
                System.Diagnostics.Trace.WriteLine(strLogText);
                m_logger?.LogError("Transformer", strLogText);
                throw new StylesheetTrafoException(strLogText);
            }

            PushToPool();
            System.Diagnostics.Trace.WriteLine(string.Format("Transformer: {0}  von {1} Started ", TransformerNumber,
                (m_transformerPool.Count)));
        }

        /// <summary>
        /// Work item for one file: converts only when FileName is set, then clears FileName and
        /// XmlBuffer, signals DoneEvent and returns the instance to the pool, also when there was
        /// nothing to convert.
        /// </summary>
        public void DoXmlTrafo(object unused)
        {
            if ((null != FileName) && (0 < FileName.Length))
            {
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: Name : {1}, \n", TransformerNumber, FileName));
                Convert();
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: File Complete", TransformerNumber));
            }

            // Clearing XmlBuffer drops the reference to the document text while the instance waits
            // in the pool.
            FileName = string.Empty;
            XmlBuffer = string.Empty;
            DoneEvent.Set();

            PushToPool();
        }

        /// <summary>
        /// Debug mode: runs only the line-length processing of a C file into GetOutputPath().
        /// </summary>
        public void ProcessLineLength(string cFileName)
        {
            // The output keeps the input's encoding, and its byte order mark only if it had one.
            using (StreamReader reader = new StreamReader(cFileName, new UTF8Encoding(false), true))
            {
                // ReadToEnd runs before CurrentEncoding is used, because the reader detects the
                // encoding only once reading has started.
                char[] code = reader.ReadToEnd().ToCharArray();
                using (StreamWriter resultWriter = new StreamWriter(GetOutputPath(), false, reader.CurrentEncoding))
                {
                    // The length of Tab sets the blanks per indentation level.
                    TlCLineLengthPostProcessor processor = new TlCLineLengthPostProcessor(LineLength, MaxIndent, reader.CurrentEncoding, Tab);
                    processor.Process(code, code.Length, resultWriter);
                }
            }
        }

        /// <summary>
        /// The instance is on the stack before the event is set, so a thread woken by the event
        /// finds it there.
        /// </summary>
        private void PushToPool()
        {
            m_transformerPool.Push(this);
            m_transformerPushEvent.Set();
        }

        // Sends a problem to the message server, for FINISH, and to the log.
        private void ReportProblem(string text)
        {
            // FileName is read when the problem is reported, tying it to the file currently being
            // converted.
            m_messageServer.AddMessage(new XSL_TRANSFORMATION_PROBLEM(FileName, text));
            m_logger?.LogError("Transformer", text);
        }

        //--------------------------------------------
        // private function for transforamtion pipeline
        //--------------------------------------------
        private void Convert()
        {
            string strLogText = "Error occurred while transforming " + FileName + "\n";
            bool bDoLog = false;
            // Expected I/O, path and XSLT errors are reported by ReportProblem and not rethrown,
            // so the worker thread survives a bad file. Other exception types, including
            // LineLengthException and the bare Exception thrown by validation outside the inner
            // catch, pass through to the caller in debug mode; on a pool thread, where nothing
            // above catches them and the process would end, they are reported as well.
            try
            {
                if (m_bWithLineLen == true)
                {
                    Convert_LineLength();
                }
                else
                {
                    Convert_NoLineLength();
                }
            }
            catch (System.ArgumentNullException ane)
            {
                // Derived types such as ArgumentNullException and PathTooLongException must stay
                // ahead of their base types ArgumentException and IOException, as C# rejects a
                // catch placed after one for its base type.
                bDoLog = true;
                strLogText += ane.ToString();
            }
            catch (System.IO.PathTooLongException ptle)
            {
                bDoLog = true;
                strLogText += ptle.ToString();
            }
            catch (System.ArgumentException ae)
            {
                bDoLog = true;
                strLogText += ae.ToString();
            }
            catch (System.IO.DirectoryNotFoundException dnfe)
            {
                bDoLog = true;
                strLogText += dnfe.ToString();
            }
            catch (System.IO.IOException ioe)
            {
                bDoLog = true;
                strLogText += ioe.ToString();
            }
            catch (System.Security.SecurityException se)
            {
                bDoLog = true;
                strLogText += se.ToString();
            }
            catch (System.UnauthorizedAccessException uae)
            {
                bDoLog = true;
                strLogText += uae.ToString();
            }
            catch (XsltException xe)
            {
                bDoLog = true;
                strLogText += xe.ToString();
            }
            catch (Exception e) when (Thread.CurrentThread.IsThreadPoolThread)
            {
                bDoLog = true;
                strLogText += e.ToString();
            }
            if (bDoLog)
            {
                System.Diagnostics.Trace.WriteLine(strLogText);
                ReportProblem(strLogText);
            }
        }

        /// <summary>
        /// Transforms into memory first, then decodes the bytes back into characters and runs the
        /// post-processor, which writes the output file.
        /// </summary>
        private void Convert_LineLength()
        {
            using (System.IO.StringReader sr = new System.IO.StringReader(XmlBuffer))
            {
                // Validation, when SetSchemata set it up, runs while the transform reads from this
                // reader.
                using (XmlReader xr = XmlReader.Create(sr, xmlSettings))
                {
                    // XmlBuffer.Length is only an initial capacity hint; the stream grows as needed.
                    using (System.IO.MemoryStream xslTrafoResult = new System.IO.MemoryStream(XmlBuffer.Length))
                    {
                        // A failed transform is reported here and not rethrown, so the output file
                        // below is still written from whatever the memory stream holds.
                        try
                        {
                            // The post-processor expects CRLF, whatever the platform's new line.
                            XmlWriterSettings trafoSettings = xslt.OutputSettings.Clone();
                            trafoSettings.NewLineChars = "\r\n";
                            // Disposing the writer flushes it, so the stream's Position afterwards
                            // equals the number of bytes written.
                            using (XmlWriter trafoWriter = XmlWriter.Create(xslTrafoResult, trafoSettings))
                            {
                                xslt.Transform(xr, null, trafoWriter);
                            }
                        }
                        catch (System.ArgumentNullException ane)
                        {
                            System.Diagnostics.Trace.WriteLine(ane.Message);
                            ReportProblem(ane.Message);
                        }
                        catch (XsltException xe)
                        {
                            System.Diagnostics.Trace.WriteLine(xe.Message);
                            // The inner exception's message is reported when there is one,
                            // otherwise the XsltException's own.
                            System.Exception innerException = xe.InnerException;
                            if (null == innerException)
                                innerException = xe;
                            System.Diagnostics.Trace.WriteLine("InnerException: " + innerException.Message);
                            ReportProblem(innerException.Message);
                        }
                        catch (EncoderFallbackException efe)
                        {
                            // Raised when the output encoding cannot represent a character; the
                            // message adds the name of the code page in use.
                            string innerExceptionMessage;
                            innerExceptionMessage = efe.Message;
                            innerExceptionMessage += " Currently used code page: " + outputEncoding.BodyName + ".";
                            System.Diagnostics.Trace.WriteLine(innerExceptionMessage);
                            ReportProblem(innerExceptionMessage);
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e.Message);
                            ReportProblem(e.Message);
                        }

                        // The file is opened with append set to false, so an existing file is
                        // replaced; GetOutputPath may throw before the file is opened if the path
                        // leaves the output folder.
                        using (StreamWriter resultWriter =
                            new StreamWriter(GetOutputPath(), false, outputEncoding))
                        {
                            // PostProcessing //
                            TlCLineLengthPostProcessor processor;
                            char[] strResult = null;
                            int xslTrafoResultBufferPosition = 0;
                            int strResultLength = 0;

                            // determine length of charArray for result of line length processing (input of line length processing)
                            strResultLength = (xslt.OutputSettings.Encoding.GetCharCount(
                                xslTrafoResult.GetBuffer(), 0, (int)xslTrafoResult.Position));
                            // With 32 spare characters, the read below may return up to 32 more
                            // characters than counted before the Peek check reports an overflow.
                            strResult = new char[strResultLength + 32];
                            // Writing left the position at the end, so reading has to start again
                            // from the first byte.
                            xslTrafoResult.Seek(0, System.IO.SeekOrigin.Begin);

                            using (StreamReader xslTrafoResultReader = new StreamReader(xslTrafoResult, xslt.OutputSettings.Encoding))
                            {
                                // The return value is the number of characters actually read; the
                                // post-processor gets this count, not the array length.
                                xslTrafoResultBufferPosition = xslTrafoResultReader.Read(strResult, 0, strResult.Length);
                                if (-1 != xslTrafoResultReader.Peek())
                                {
                                    string errorMessage = String.Format(@"Error: stream contains more Chars than calculated {0} -> {1}",
                                        xslTrafoResultBufferPosition,
                                        strResultLength
                                        );
                                    System.Diagnostics.Trace.WriteLine(errorMessage);
                                    throw new LineLengthException(errorMessage);
                                }
                            }

                            // The result is re-encoded with outputEncoding, which has no byte
                            // order mark for the Unicode code pages handled earlier, while the
                            // memory stream was decoded with the stylesheet's own encoding.
                            processor = new TlCLineLengthPostProcessor(LineLength, MaxIndent, outputEncoding, Tab);
                            processor.Process(strResult, xslTrafoResultBufferPosition, resultWriter);
                        }
                    }
                }
            }
        }

        // Builds the output path and makes sure it stays inside the output base directory.
        private string GetOutputPath()
        {
            string baseDir = OutputBaseDir;
            // Plain concatenation: OutputBaseDir needs a trailing separator to act as a folder,
            // otherwise FileName is appended to its last name.
            string outputPath = baseDir + FileName;
            bool baseEmpty = string.IsNullOrEmpty(baseDir);
            // An empty base stands for the current directory.
            string baseFull = Path.GetFullPath(baseEmpty ? "." : baseDir);
            // A separator is appended when the base was meant as a folder, so a sibling sharing
            // the prefix, such as out2 next to out, does not count as inside it.
            if ((baseEmpty || baseDir.EndsWith("\\") || baseDir.EndsWith("/")) &&
                !baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(outputPath);
            // The comparison ignores case. Example: base C:\gen\ and FileName ..\x.c resolve to
            // C:\x.c, which does not start with C:\gen\ and is rejected.
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                // Convert catches this as an UnauthorizedAccessException and reports it.
                throw new UnauthorizedAccessException("Output file " + FileName + " is outside of the output directory.");
            }
            return outputPath;
        }

        // Display any warnings or errors.
        void ValidationCallBack(object sender, ValidationEventArgs evArgs)
        {
            // Line and position refer to the XML text in XmlBuffer that the reader is validating.
            string message = String.Format(
                @"Generated Document {0} contains a parse error at Line: {1} Position: {2} {3}",
                FileName,
                evArgs.Exception.LineNumber,
                evArgs.Exception.LinePosition,
                evArgs.Exception.Message);
            System.Diagnostics.Trace.WriteLine(String.Format("Validation Error: {0}", message));
            ReportProblem(message);
            // Throwing aborts reading at the first validation warning or error. The message is
            // already recorded, so the exception needs no text. Outside the transform's own catch,
            // Convert catches this exception only on a pool thread.
            throw new Exception();
        }

        /// <summary>
        /// Transforms straight into the output file in outputEncoding, with no memory buffer, no
        /// CRLF setting and no post-processing; errors from the transform go up to Convert.
        /// </summary>
        private void Convert_NoLineLength()
        {
            using (System.IO.StringReader sr = new System.IO.StringReader(XmlBuffer))
            {
                using (XmlReader xr = XmlReader.Create(sr, xmlSettings))
                {
                    using (StreamWriter resultWriter =
                        new StreamWriter(GetOutputPath(), false, outputEncoding))
                    {
                        xslt.Transform(xr, null, resultWriter);
                    }
                }
            }
        }
    }
}
