/*
 * Runs a named-pipe server that receives transformation jobs line by line, runs each on a pooled
 * Transformer on the thread pool, and reports collected messages back. Main parses the arguments,
 * then either runs one transformation in DebugMain or starts three things: a watchdog thread on
 * the parent process, a server thread, and one Transformer per core up to 32. Each Transformer
 * receives the pool stack and transformerPushEvent, and GetNextTransformer pops from that stack.
 * ProcessPipeStreams fills static settings that are copied onto a Transformer at each FILE. When
 * the server loop ends it sets applicationExitEvent, and Main then waits on doneEvents.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using torneTec.TargetLink.StylesheetTransformer;

namespace torneTec.TargetLink.Xcg
{
    public static class PipeServer
    {
        /// <summary>
        /// Sizes the pool to the processor count, capped at 32, which also keeps doneEvents within
        /// the 64-handle limit of WaitHandle.WaitAll. The slots of doneEvents are filled later by
        /// Main or DebugMain. allTransformerPool is declared further down, but as a static field
        /// initializer it is set before this constructor body runs, so the synchronized wrapper
        /// gets a real stack.
        /// </summary>
        static PipeServer()
        {
            transformerCount = 0;

            //number of transformers = count of cores
            transformerCount = Environment.ProcessorCount;
            if (transformerCount > 32)
            {
                transformerCount = 32;
            }

            doneEvents = new ManualResetEvent[transformerCount];
            ThreadSafeTransformerPool = Stack.Synchronized(allTransformerPool);
        }

        /// <summary>
        ///  thread safe stack for future transformer
        /// </summary>
        public static Stack ThreadSafeTransformerPool { get; private set; }

        /// <summary>
        /// Parameters
        /// outputDirectory, the result file is stored here, if not given the directory of the input-file is used
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute("")]
        public static string OutputBaseDir { get; private set; } = "";
        /// <summary>
        /// These settings are changed by the pipe commands and copied onto a Transformer for each
        /// FILE. The DefaultValue attributes only describe the defaults; the property initializers
        /// are what set them.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute(100)]
        private static int LineLength { get; set; } = 100;
        [System.ComponentModel.DefaultValueAttribute(14)]
        private static int MaxIndent { get; set; } = 14;
        [System.ComponentModel.DefaultValueAttribute("")]
        private static string TLUri { get; set; } = "";
        [System.ComponentModel.DefaultValueAttribute("")]
        private static string CodeSchema { get; set; } = "";
        [System.ComponentModel.DefaultValueAttribute("")]
        private static string ConfigSchema { get; set; } = "";
        [System.ComponentModel.DefaultValueAttribute("   ")]
        private static string Tab { get; set; } = "   ";

        /// <summary>
        /// Runs on its own thread and polls the parent every 50 ms until the parent exits or Main
        /// sets exitApplication. Once the parent is gone, it calls Environment.Exit(0), which also
        /// ends the server thread blocked in WaitForConnection. GetProcessById throws
        /// ArgumentException when no such process runs. That call sits outside the inner try, so
        /// the outer handler logs the exception and exits as well.
        /// </summary>
        private static void WatchParentProcess(object data)
        {
            try
            {
                LoggerInstance?.LogNote("WatchParentProcess", "Watchdog-thread started");
                if (CommandLineParser.Instance.parentProcessID == 0)
                {
                    LoggerInstance?.LogError("WatchParentProcess", "No Parent Process Found");
                }
                else
                {
                    // wait for the parent process given on the command line
                    LoggerInstance?.LogNote("WatchParentProcess", string.Format(CultureInfo.InvariantCulture, "Parent PID: {0}", CommandLineParser.Instance.parentProcessID));
                    Process pc = Process.GetProcessById(CommandLineParser.Instance.parentProcessID);
                    try
                    {
                        LoggerInstance?.LogNote("WatchParentProcess", string.Format(CultureInfo.InvariantCulture, "started by {0}", pc.ProcessName));
                        // WaitForExit with a timeout returns early when the parent exits. The
                        // short timeout also lets the loop notice exitApplication being set from
                        // Main.
                        do
                        {
                            pc.WaitForExit(50);
                            if (pc.HasExited)
                            {
                                //in the case the parentprozess released
                                exitApplication = true;
                            }
                        } while (exitApplication == false);

                        LoggerInstance?.LogNote("WatchParentProcess", string.Format(CultureInfo.InvariantCulture, "Watchdog Ending"));
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        LoggerInstance?.LogException("WatchParentProcess", "Win32Exception: The wait setting could not be accessed!", ex);
                    }
                    catch (ArgumentException ex)
                    {
                        LoggerInstance?.LogException("WatchParentProcess", "Parent Process not found!", ex);
                    }
                    catch (SystemException ex)
                    {
                        LoggerInstance?.LogException("WatchParentProcess", "SystemException: Intentionally Canceled Process No Error", ex);
                    }
                    catch (Exception e)
                    {
                        LoggerInstance?.LogException("WatchParentProcess", "Exception", e);
                    }
                    // Reached after the loop or after a logged exception. The process exits only
                    // if the parent is really gone. When Main ended the loop, the thread falls
                    // through to the normal-exit note instead.
                    if (pc.HasExited)
                    {
                        LoggerInstance?.LogNote("WatchParentProcess", "NoParent does not exist (anymore)! -> Exit");
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance?.LogException("WatchParentProcess", "Watchdog Exception! => Exit", ex);
                Environment.Exit(0);
            }
            LoggerInstance?.LogNote("WatchParentProcess", "watchdog normal exit");
        }

        /// <summary>
        /// Runs one transformation synchronously on the calling thread from the debug switches,
        /// with no pipe, watchdog or pool threads. If -c names a file, only line-length processing
        /// runs on it. Otherwise the XML file from -f is read whole and transformed. Example: -d -t
        /// 4 -f in.xml gives a four-space tab and a full transform of in.xml.
        /// </summary>
        public static void DebugMain()
        {
            string tab = new String(' ', CommandLineParser.Instance.debugTabLen);

            // The event starts signaled and takes slot 0 of doneEvents for this single
            // Transformer. It is reset before the work begins.
            ManualResetEvent done = new ManualResetEvent(true);
            doneEvents[0] = done;

            // This Transformer gets the pool stack and push event like the server ones, but it is
            // used directly here and never popped from the pool.
            Transformer dt = new Transformer(
                                           0,
                                           done,
                                           CommandLineParser.Instance.FrameStyleSheetName,
                                           ThreadSaveMessageServer.getInstance(),
                                           LoggerInstance,
                                           ThreadSafeTransformerPool,
                                           transformerPushEvent
                                            );

            dt.FileName = CommandLineParser.Instance.debugOutputFileName;
            dt.Tab = tab;
            dt.LineLength = CommandLineParser.Instance.debugLineLengthDefault;
            dt.MaxIndent = CommandLineParser.Instance.debugMaximumIndent;


            // Without -r, SetSchemata is not called in debug mode.
            if (!string.IsNullOrEmpty(CommandLineParser.Instance.debugTLRoot))
            {
                // The root is joined by plain concatenation, so it must end with a directory separator.
                string sourceSchema = CommandLineParser.Instance.debugTLRoot + Path.Combine("Matlab", "Tl", "XML", "CodeGen", "Schemas", "TL_CSourceCode.xsd");
                string configSchema = CommandLineParser.Instance.debugTLRoot + Path.Combine("Matlab", "Tl", "XML", "CodeGen", "Schemas", "TL_CConfig.xsd");
                Console.WriteLine("Setting Schema:");
                Console.WriteLine("CSourceCode: " + sourceSchema);
                Console.WriteLine("CConfig    : " + configSchema);

                dt.SetSchemata("http://www.tornetec.example/TargetLink", sourceSchema, configSchema);
            }

            dt.TransformWithLineLengthProcessing = CommandLineParser.Instance.debugEnableLineLengthProcessing;

            // Cleared before the work starts, in the same order FILE uses in ProcessPipeStreams
            // before it queues a job.
            dt.DoneEvent.Reset();
            // A non-empty -c takes precedence over -f. Both default to empty strings, so reading
            // Length here does not need a null check.
            if (CommandLineParser.Instance.debugInputCFileName.Length > 0)
            {
                Console.WriteLine("Only LineLength Processing of File: " + CommandLineParser.Instance.debugInputCFileName);
                dt.ProcessLineLength(CommandLineParser.Instance.debugInputCFileName);
            }
            else
            {
                Console.WriteLine("XML-Trafo of File:" + CommandLineParser.Instance.debugXMLFileName);
                // Called directly with null. In server mode the same setup runs through
                // InitializeTransformerNoException on the thread pool.
                dt.InitializeTransformer(null);
                if (CommandLineParser.Instance.debugXMLFileName.Length > 0)
                {
                    dt.XmlBuffer = System.IO.File.ReadAllText(CommandLineParser.Instance.debugXMLFileName);
                    dt.DoXmlTrafo(null);
                }
                else
                {
                    Console.WriteLine("no XML-Filename given");
                }
            }

            Console.WriteLine("Trafo finished");
        }

        /// <summary>
        /// Registering the code-page provider makes encodings beyond the built-in ones available
        /// before any file is read or written.
        /// </summary>
        public static void Main(String[] args)
        {
            // Read arguments
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            CommandLineParser.Instance.parse(LoggerInstance, args);

            // The file logger is created only after parsing. With -q, LoggerInstance stays null,
            // and every ?. log call is skipped for the whole run.
            if (CommandLineParser.Instance.enableLogFile)
            {
                LoggerInstance = new FileLogger("NPTServer");
            }

            // Debug mode never reaches the server code: Environment.Exit ends the process after
            // DebugMain, and also after an exception has been printed.
            if (CommandLineParser.Instance.debugMode)
            {
                try
                {
                    // Start debug mode and exit
                    PipeServer.DebugMain();
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Trafo Exception {0}", e.ToString()));
                }
                Environment.Exit(0);
            }
            //
            // Regular mode, start up pipe stream processing
            Thread watchParentThread = null;
            try
            {
                LoggerInstance?.LogNote("Main", "Starting NPTServer");

                LoggerInstance?.LogNote("Main", "Working Dir: " + Directory.GetCurrentDirectory());
                LoggerInstance?.LogNote("CommandLine", "enableLogFile: " + CommandLineParser.Instance.enableLogFile);
                LoggerInstance?.LogNote("CommandLine", "NamedPipe    : " + CommandLineParser.Instance.pipeName);
                LoggerInstance?.LogNote("CommandLine", "Stylesheet   : " + CommandLineParser.Instance.FrameStyleSheetName);
                LoggerInstance?.LogNote("CommandLine", "ParentPID    : " + CommandLineParser.Instance.parentProcessID);

                // Start parent process watchdog
                watchParentThread = new Thread(WatchParentProcess);//Thread for commandlineparameter parentProcessID
                // The watchdog starts before the pipe and transformers, so the parent is already
                // being watched while the rest starts up.
                watchParentThread.Start();
                Thread.Yield();

                // All done events start signaled, so FINISH and the final WaitAll do not block on
                // transformers that never received work.
                for (int i = 0; i < transformerCount; i++)
                {
                    doneEvents[i] = new ManualResetEvent(true);
                }

                // Starts server-thread
                LoggerInstance?.LogNote("Main", "Creating ServerThread");
                var ServerInstance = new Thread(ServerThread);
                ServerInstance.Start();
                Thread.Yield();
                LoggerInstance?.LogNote("Main", "Creating ServerThread ready");

                // Create a transformer for every possible thread
                for (int i = 0; i < transformerCount; i++)
                {
                    // Each Transformer gets its own done event and is initialized on a thread-pool
                    // thread. No reference is kept here; GetNextTransformer reaches Transformers
                    // only through ThreadSafeTransformerPool, which each one receives.
                    ThreadPool.QueueUserWorkItem(new
                                                WaitCallback(new Transformer(i,
                                                                             doneEvents[i],
                                                                             CommandLineParser.Instance.FrameStyleSheetName,
                                                                             ThreadSaveMessageServer.getInstance(),
                                                                             LoggerInstance,
                                                                             ThreadSafeTransformerPool,
                                                                             transformerPushEvent)
                                                             .InitializeTransformerNoException));
                    Thread.Yield();
                }

                LoggerInstance?.LogNote("Main", "All transformers created");

                //Wait until the server decided to exit:
                applicationExitEvent.WaitOne();
                // Setting exitApplication ends the watchdog's polling loop so that it can finish
                // normally.
                exitApplication = true;
                LoggerInstance?.LogNote("Main", "Application Exit");

                // Wait for all remaining transformers to finish
                try
                {
                    LoggerInstance?.LogNote("Main", "ensuring all transformers have finished");
                    // Returns only when every done event is signaled, including those reset for
                    // jobs queued by FILE.
                    WaitHandle.WaitAll(doneEvents);
                }
                catch (ArgumentNullException e)
                {
                    LoggerInstance?.LogException("Main", "Wait for exit", e);
                }
            }
            catch (StylesheetTrafoException e)
            {
                LoggerInstance?.LogException("Main", "StylesheetTrafoException", e);
            }
            catch (Exception e)
            {
                LoggerInstance?.LogException("Main", "error", e);
            }
            finally
            {
                LoggerInstance?.LogNote("Main", "process-ending");
            }
            // Wait with application end until TL terminated => otherwise pipe-handles in TL hangs / process still exist in taskmanager
            try
            {
                // Gives the watchdog 100 ms to notice exitApplication. If it is still running,
                // Interrupt raises ThreadInterruptedException in it at its next blocking wait.
                // That exception is a SystemException, so the watchdog's handler logs it and the
                // thread falls through to its normal-exit note.
                if (watchParentThread != null)
                {
                    LoggerInstance?.LogNote("Main", "Now waiting for watchdog Process");
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, 100);
                    watchParentThread.Join(ts);
                    if (watchParentThread.IsAlive)
                    {
                        LoggerInstance?.LogNote("Main", "Now aborting watchdog Process (Exception will occour)");
                        watchParentThread.Interrupt();
                    }
                    LoggerInstance?.LogNote("Main", "watchdog finished");
                }
            }
            catch (Exception e)
            {
                LoggerInstance?.LogException("Main", "System-End Exception terminating Watchdog", e);
            }
            LoggerInstance?.LogNote("Main", "END");
        }

        #region NamedPipeServer

        #region Pipe-Commands

        /// <summary>
        /// Each setter reads exactly one value line after its command and answers OK, so the client
        /// sends command and value as two lines. A null value from a closed stream throws
        /// FileNotFoundException before any reply. ProcessPipeStreams' outer handler logs it and
        /// ends this connection. Example: a value "out" is stored as "out" plus the directory
        /// separator.
        /// </summary>
        private static void SetBaseDir(StreamReader sr, StreamWriter sw)
        {
            OutputBaseDir = sr.ReadLine();
            if (OutputBaseDir == null)
            {
                LoggerInstance?.LogError("NTPServer::SetBaseDir", "Base directory is null.");
                throw new FileNotFoundException();
            }
            // Ensures a trailing directory separator so file names can be appended directly.
            if (OutputBaseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase) == false)
            {
                OutputBaseDir = OutputBaseDir + Path.DirectorySeparatorChar;
            }
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetBaseDir", OutputBaseDir);
        }

        /// <summary>
        /// Stored as read, a null from a closed stream included. It is passed to SetSchemata for
        /// every later FILE.
        /// </summary>
        private static void SetTLUri(StreamReader sr, StreamWriter sw)
        {
            TLUri = sr.ReadLine();
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetTLUri", TLUri);
        }

        private static void SetCodeSchema(StreamReader sr, StreamWriter sw)
        {
            CodeSchema = sr.ReadLine();
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetCodeSchema", CodeSchema);
        }

        private static void SetConfigSchema(StreamReader sr, StreamWriter sw)
        {
            ConfigSchema = sr.ReadLine();
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetConfigSchema", ConfigSchema);
        }

        /// <summary>
        /// The line is used as the indentation string exactly as sent, whitespace included. The log
        /// wraps it in arrows so its width is visible.
        /// </summary>
        private static void SetTAB(StreamReader sr, StreamWriter sw)
        {
            Tab = sr.ReadLine();
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetTAB", string.Format(CultureInfo.InvariantCulture, "TAB: ->{0}<-", Tab));
        }

        /// <summary>
        /// Convert.ToInt32 throws FormatException on non-numeric text before OK is written. The
        /// client then gets no reply, and the outer handler in ProcessPipeStreams ends the session.
        /// A null line from a closed stream becomes 0.
        /// </summary>
        private static void SetLineLength(StreamReader sr, StreamWriter sw)
        {
            LineLength = Convert.ToInt32(sr.ReadLine());
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetLineLength", LineLength.ToString());
        }

        /// <summary>
        /// Parsed like LineLength, with the same results for non-numeric or missing input.
        /// </summary>
        private static void SetMaxIndent(StreamReader sr, StreamWriter sw)
        {
            MaxIndent = Convert.ToInt32(sr.ReadLine());
            sw.WriteLine("OK");
            LoggerInstance?.LogNote("SetMaxIndent", MaxIndent.ToString());
        }

        #endregion Pipe-Commands

        /// <summary>
        /// Null until Main creates the file logger, and it stays null with -q. That is why every
        /// log call uses ?.
        /// </summary>
        private static ILogger LoggerInstance = null;

        /// <summary>
        /// Blocks the pipe thread until a Transformer is available. While the stack is empty, it
        /// waits up to 100 ms on transformerPushEvent and checks again, so a signal that came
        /// before the wait costs at most one timeout. GetNextTransformer is called only from
        /// ProcessPipeStreams on the server thread.
        /// </summary>
        private static Transformer GetNextTransformer()
        {
            LoggerInstance?.LogNote("GetNextTransformer", "Start");
            while (ThreadSafeTransformerPool.Count == 0)
            {
                transformerPushEvent.WaitOne(100);
                LoggerInstance?.LogNote("GetNextTransformer", "Waited for Transformer");
            }
            return (Transformer)ThreadSafeTransformerPool.Pop();
        }

        /// <summary>
        /// Serves clients one after another on the same pipe name, with fresh reader and writer per
        /// connection. ProcessPipeStreams returns false only after EXIT, so a client that
        /// disconnects or sends an empty line leads to a new pipe for the next client. A failure
        /// while processing, or while creating the pipe, leaves the loop. In every case
        /// applicationExitEvent is set.
        /// </summary>
        private static void ServerThread(object data)
        {
            bool loopContinue = true;
            LoggerInstance?.LogNote("ServerThread", "Starting");
            try
            {
                while (loopContinue)
                {

                    LoggerInstance?.LogNote("ServerThread", "Creating Pipe:" + CommandLineParser.Instance.pipeName);

                    NamedPipeServerStream pipeServer = null;

                    StreamReader sr = null;
                    StreamWriter sw = null;

                    try
                    {
                        // The last argument allows one server instance. A second server with the
                        // same name cannot be created while this one exists, which is why it is
                        // disposed before the loop creates the next one.
                        pipeServer = new NamedPipeServerStream(CommandLineParser.Instance.pipeName, PipeDirection.InOut, 1);

                        LoggerInstance?.LogNote("ServerThread", "NamedPipeServerStream thread created.");
                        // No timeout acceptfrom client
                        pipeServer.WaitForConnection();
                        LoggerInstance?.LogNote("ServerThread", "Connected.");
                        //only try to communicate in the case we are really connected

                        //try to communicate with TL
                        try
                        {
                            sr = new StreamReader(pipeServer, Encoding.UTF8);
                            sw = new StreamWriter(pipeServer);
                            // The reader and writer now own the pipe stream, and disposing either
                            // one closes it. Clearing pipeServer keeps the finally block from
                            // disposing it a second time. The writer's default encoding is UTF-8
                            // without a byte order mark, matching the reader.
                            pipeServer = null;
                            sw.AutoFlush = true;
                            loopContinue = ProcessPipeStreams(sr, sw);
                        }
                        catch (Exception e)
                        {
                            LoggerInstance?.LogException("ServerThread", "ProcessPipeStreams", e);
                            // A failure on this connection stops the server entirely instead of
                            // waiting for a new client.
                            loopContinue = false;
                        }
                        LoggerInstance?.LogNote("ServerThread", "closing pipe");
                    }
                    finally
                    {
                        if (sw != null)
                        {
                            sw.Dispose();
                            sw = null;
                            pipeServer = null;
                        }
                        if (sr != null)
                        {
                            sr.Dispose();
                            sr = null;
                            pipeServer = null;
                        }
                        // Important, pipeserver isn't disposed automatically in the case the endless-loop-end
                        if (pipeServer != null)
                        {
                            pipeServer.Dispose();
                            pipeServer = null;
                        }
                    }
                }
                LoggerInstance?.LogNote("ServerThread", "Exit server");
            }
            catch (Exception e)
            {
                LoggerInstance?.LogException("ServerThread", "Exception while creating pipe", e);
            }

            // signal exit to Main thread
            applicationExitEvent.Set();
        }

        /// <summary>
        /// Reads commands one per line, and setters and FILE read further lines, so the order of
        /// lines must match exactly. Returns false only after EXIT. An empty line, a closed stream,
        /// a read failure or an exception all leave loopContinue true. FILE queues a job without
        /// replying, and FINISH replies once all jobs are done. problemReported limits exception
        /// and schema failures to one message per connection. The out-of-memory case adds its
        /// message regardless.
        /// </summary>
        private static bool ProcessPipeStreams(StreamReader sr, StreamWriter sw)
        {
            String line = String.Empty;
            bool loopContinue = true;
            bool problemReported = false;

            LoggerInstance?.LogNote("ProcessPipeStreams", "Processing stream.");
            try
            {
                while (loopContinue)
                {
                    LoggerInstance?.LogNote("ProcessPipeStreams", "Waiting for Command");
                    try
                    {
                        line = sr.ReadLine();
                    }
                    catch (Exception e)
                    {
                        LoggerInstance?.LogException("ProcessPipeStreams", "ReadLineException", e);
                        // A read failure is treated like an empty command, so the break below ends
                        // this connection.
                        line = "";
                    }
                    if (string.IsNullOrEmpty(line))
                    {
                        LoggerInstance?.LogError("ProcessPipeStreams", "empty command");
                        break;
                    }
                    LoggerInstance?.LogNote("ProcessPipeStreams", "command: " + line);

                    // Commands are trimmed and then matched case-sensitively. " PING " works, but
                    // "ping" falls to the invalid-command branch.
                    line = line.Trim();
                    switch (line)
                    {
                        // EXIT sends no reply. The loop ends after this pass, and false is
                        // returned to ServerThread.
                        case "EXIT":
                            loopContinue = false;
                            break;
                        case "BASEDIR":
                            SetBaseDir(sr, sw);
                            break;
                        case "CodeSchema":
                            SetCodeSchema(sr, sw);
                            break;
                        case "ConfigSchema":
                            SetConfigSchema(sr, sw);
                            break;
                        case "TLUri":
                            SetTLUri(sr, sw);
                            break;
                        case "TAB":
                            SetTAB(sr, sw);
                            break;
                        case "LineLength":
                            SetLineLength(sr, sw);
                            break;
                        case "MaxIndent":
                            SetMaxIndent(sr, sw);
                            break;
                        // Lets the client check the connection without changing any state.
                        case "PING":
                            sw.WriteLine("OK");
                            break;
                        case "FILE":
                            {
                                // FILE sends its file name on one line and then the whole XML
                                // document as a single line.
                                string file = sr.ReadLine();
                                LoggerInstance?.LogNote("ProcessPipeStreams", "FileName: " + file);
                                //get a free transformer instance
                                Transformer dt = GetNextTransformer();
                                // The settings are copied now, so later setting commands do not
                                // change jobs already queued.
                                dt.FileName = file;
                                dt.Tab = Tab;
                                dt.LineLength = LineLength;
                                dt.MaxIndent = MaxIndent;
                                dt.OutputBaseDir = OutputBaseDir;
                                LoggerInstance?.LogNote("ProcessPipeStreams", "Tab: <" + dt.Tab + ">");
                                LoggerInstance?.LogNote("ProcessPipeStreams", "LineLength: " + dt.LineLength);
                                LoggerInstance?.LogNote("ProcessPipeStreams", "MaxIndent: " + dt.MaxIndent);
                                LoggerInstance?.LogNote("ProcessPipeStreams", "OutputBaseDir: " + dt.OutputBaseDir);
                                try
                                {
                                    // Read in 109.830.292 Bytes => System.OutOfMemoryException
                                    dt.XmlBuffer = sr.ReadLine();
                                }
                                catch (OutOfMemoryException ex)
                                {
                                    LoggerInstance?.LogNote("ProcessPipeStreams", "PipeRead out of Memory: ");
                                    LoggerInstance?.LogException("ProcessPipeStreams::FILE", "Exception", ex);
                                    string s =
                                    "Filesize " + dt.FileName + " too big for transformation.\n" + ex.Message + "\n";
                                    ThreadSaveMessageServer.getInstance().AddMessage(new XSL_TRANSFORMATION_PROBLEM(dt.FileName, s));
                                    // The document was not read, so the file is skipped.
                                    ThreadSafeTransformerPool.Push(dt);
                                    // break leaves only the switch, so the next command is read
                                    // normally.
                                    break;
                                }
                                // A Transformer that carries an exception goes back to the pool
                                // unused, and this FILE is skipped.
                                if (dt.RaisedException != null)
                                {
                                    ThreadSafeTransformerPool.Push(dt);
                                    if (!problemReported)
                                    {
                                        ThreadSaveMessageServer.getInstance().AddMessage(new XSL_TRANSFORMATION_PROBLEM(dt.FileName, dt.RaisedException.Message));
                                        problemReported = true;
                                    }
                                    // As above, this break leaves only the switch and the loop
                                    // goes on.
                                    break;
                                }

                                LoggerInstance?.LogNote("ProcessPipeStreams::FILE", "File:" + dt.FileName);
                                try
                                {
                                    LoggerInstance?.LogNote("ProcessPipeStreams::Schema", "CodeSchema__: " + CodeSchema);
                                    LoggerInstance?.LogNote("ProcessPipeStreams::Schema", "ConfigSchema: " + ConfigSchema);
                                    // Schemata are set per FILE from the current settings.
                                    // Resetting the done event before queuing means FINISH's
                                    // WaitAll blocks on this job's event until it is set again.
                                    dt.SetSchemata(TLUri, CodeSchema, ConfigSchema);
                                    dt.DoneEvent.Reset();
                                    ThreadPool.QueueUserWorkItem(new WaitCallback(dt.DoXmlTrafo));
                                }
                                // A schema that cannot be read or built fails this FILE only.
                                catch (Exception ex)
                                {
                                    LoggerInstance?.LogException("ProcessPipeStreams::FILE", "Exception", ex);
                                    ThreadSafeTransformerPool.Push(dt);
                                    if (!problemReported)
                                    {
                                        ThreadSaveMessageServer.getInstance().AddMessage(new XSL_TRANSFORMATION_PROBLEM(dt.FileName, ex.Message));
                                        problemReported = true;
                                    }
                                }
                            }
                            break;
                        // Example: after two FILE jobs, FINISH blocks until both done events are
                        // set. It then writes one line per collected message and a closing OK,
                        // which marks the end of the reply.
                        case "FINISH":
                            {
                                LoggerInstance?.LogNote("ProcessPipeStreams", "waiting for threads to finish");
                                // wait until all threads are really stopped
                                try
                                {
                                    WaitHandle.WaitAll(doneEvents);
                                }
                                catch (ArgumentNullException ex)
                                {
                                    LoggerInstance?.LogException("ProcessPipeStreams", "Waithandle", ex);
                                    LoggerInstance?.WriteToEventLog(ex.ToString());
                                }

                                LoggerInstance?.LogNote("ProcessPipeStreams", "threads finished");

                                foreach (IMessage msg in ThreadSaveMessageServer.getInstance().GetMessages())
                                {
                                    sw.WriteLine(msg.Parameters[0]);
                                }
                                sw.WriteLine("OK");
                            }
                            break;
                        // Unknown commands are only logged and get no reply, so the client must
                        // not wait for one.
                        default:
                            LoggerInstance?.LogError("ProcessPipeStreams", "Invalid Command");
                            break;
                    }
                }
            }
            catch (IOException e)
            {
                LoggerInstance?.LogException("ProcessPipeStreams", "IOException", e);
            }
            catch ( Exception ex)
            {
                LoggerInstance?.LogException("ProcessPipeStreams", "Exception", ex);
            }
            LoggerInstance?.LogNote("ProcessPipeStreams", "Processing stream finished");

            return loopContinue;
        }

        #endregion NamedPipeServer

        #region Thread-Synchronisation

        /// <summary>
        /// number of transformer instances
        /// </summary>
        private static int transformerCount;

        /// <summary>
        /// work event handles
        /// </summary>
        private static ManualResetEvent[] doneEvents = null;

        /// <summary>
        /// application exit event, set by the server thread when it stops,
        /// so that the main thread can exit the application gracefully
        /// </summary>
        private static ManualResetEvent applicationExitEvent = new ManualResetEvent(false);

        /// <summary>
        /// exitApplication==true implies applicationExitEvent = true;
        /// use this for loop control
        /// </summary>
        private static bool exitApplication = false;

        /// <summary>
        /// pulsed when some transformer is ready and pushed into stack, is started while server-start,
        /// </summary>
        public static AutoResetEvent transformerPushEvent = new AutoResetEvent(false);

        /// <summary>
        /// Collection of errormessage to transfrm during Event-Logging
        /// </summary>
        private static ArrayList errorMessages = new ArrayList();

        /// <summary>
        /// remaining transformer already used in this run
        /// </summary>
        private static Stack allTransformerPool = new Stack();

        #endregion Thread-Synchronisation
    }
}
