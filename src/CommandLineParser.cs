/*
 * Turns the process arguments into one shared set of option values that the server reads after
 * startup. parse walks the array left to right. It takes one token as a switch, and for switches
 * that carry a value it takes the following token through getNextArg, which advances the shared
 * index. The values live on the single static instance, so parse runs once before anything reads
 * them. Outside debug mode, a missing pipe name or parent process id ends the process.
 */
using System;
using System.IO.Pipes;
using torneTec.TargetLink.Xcg;
using torneTec.TargetLink.StylesheetTransformer;
using System.Xml.Schema;

namespace torneTec.TargetLink.Xcg
{
    internal class CommandLineParser
    {
        /// <summary>
        /// Created by the static initializer. The constructor is private, so this is the only
        /// instance, and callers reach it through Instance.
        /// </summary>
        private static readonly CommandLineParser theParser = new CommandLineParser();

        public string pipeName { get; private set; }

        public int parentProcessID { get; private set; }

        /// <summary>
        /// Logging to a file stays on unless -q is given.
        /// </summary>
        public bool enableLogFile { get; private set; } = true;

        public bool debugMode { get; private set; }

        /// <summary>
        /// Stays 0 unless -t is given. PipeServer.DebugMain builds its tab from this many spaces,
        /// so the default tab there is empty.
        /// </summary>
        public int debugTabLen { get; private set; }

        public bool debugEnableLineLengthProcessing { get; private set; }

        /// <summary>
        /// Defaults 100 and 14 match PipeServer's LineLength and MaxIndent defaults. Only DebugMain
        /// reads these two values.
        /// </summary>
        public int debugLineLengthDefault { get; private set; } = 100;

        public int debugMaximumIndent { get; private set; } = 14;

        public string FrameStyleSheetName { get; private set; }

        public string debugInputCFileName { get; private set; } = "";

        public string debugXMLFileName { get; private set; }

        public string debugTLRoot { get; private set; }

        public string debugOutputFileName { get; private set; }

        private ILogger Logger = null;
        /// <summary>
        /// String options start as empty rather than null, so the later IsNullOrEmpty and Length
        /// checks work when a switch is absent.
        /// </summary>
        private CommandLineParser()
        {
            pipeName = "";
            FrameStyleSheetName = "";
            debugXMLFileName = "";
            debugOutputFileName = "";
            debugTLRoot = "";
        }

        public static CommandLineParser Instance
        {

            get
            {
                return theParser;
            }
        }

        /// <summary>
        /// Returns args[argIterator] and moves the index past it. When the index is already at the
        /// end, it returns an empty string and reports the error instead of throwing. A value
        /// switch at the end of the array therefore gets an empty value, and the numeric switches
        /// then pass that empty string to Convert.ToInt32, which throws FormatException.
        /// </summary>
        private String getNextArg(String[] args, ref int argIterator)
        {
            string ret = "";
            if (argIterator < args.Length)
            {
                ret = args[argIterator];
                argIterator++;
            }
            else
            {
                Console.WriteLine("getNextArg parameter error");
                Logger?.WriteToEventLog("getNextArg parameter error for NPTServer");
            }
            return ret;
        }

        /// <summary>
        /// Switches match case-insensitively, so -N works like -n. Example: for
        /// {"-n","p1","-p","42"} the index goes 0→1 for the switch and 1→2 for its value, then 2→3
        /// and 3→4. This leaves pipeName "p1" and parentProcessID 42. Empty tokens are skipped.
        /// </summary>
        public void parse(ILogger logger, String[] args)
        {
            Logger = logger;

            int argCount = 0;
            if (args != null && args.Length > 0)
            {
                argCount = 0;
                while (argCount < args.Length)
                {
                    string currentArg = getNextArg(args, ref argCount);
                    if (!string.IsNullOrEmpty(currentArg))
                    {
                        switch (currentArg.ToLower())
                        {
                            case "-n":
                                pipeName = getNextArg(args, ref argCount);
                                break;

                            case "-p":
                                // A parent id of 0, the default, counts as missing in the check at
                                // the end of parse.
                                parentProcessID = Convert.ToInt32(getNextArg(args, ref argCount));
                                break;

                            case "-s":
                                FrameStyleSheetName = getNextArg(args, ref argCount);
                                break;

                            case "-q":
                                enableLogFile = false;
                                break;

                            case "-d":
                                debugMode = true;
                                break;

                            case "-t":
                                debugTabLen = Convert.ToInt32(getNextArg(args, ref argCount));
                                break;

                            case "-l":
                                debugEnableLineLengthProcessing = true;
                                break;

                            case "-m":
                                debugLineLengthDefault = Convert.ToInt32(getNextArg(args, ref argCount));
                                break;

                            case "-x":
                                debugMaximumIndent = Convert.ToInt32(getNextArg(args, ref argCount));
                                break;

                            case "-c":
                                debugInputCFileName = getNextArg(args, ref argCount);
                                break;

                            case "-o":
                                debugOutputFileName = getNextArg(args, ref argCount);
                                break;

                            case "-f":
                                debugXMLFileName = getNextArg(args, ref argCount);
                                break;

                            case "-r":
                                debugTLRoot = getNextArg(args, ref argCount);
                                break;

                            default:
                                Console.WriteLine("NPTServer: wrong usage!");
                                // Jumping the index to the end stops the loop. Switches after the
                                // unknown one are ignored, while earlier ones keep their values.
                                argCount = args.Length;
                                break;
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("NPTServer: wrong usage!");
            }

            // Debug mode runs without a pipe or a parent, so this check applies only outside it.
            // The process then ends with exit code 0.
            if (!debugMode)
            {
                if (string.IsNullOrEmpty(pipeName) || parentProcessID == 0)
                {
                    Logger?.WriteToEventLog("Wrong parameter for NPTServer");
                    Environment.Exit(0);
                }
            }

        }
    }
}
