using System;
using System.Diagnostics;
using System.IO;
using torneTec.TargetLink.Xcg;
using Xunit;

namespace NPTServer.Tests
{
    /// <summary>
    /// Starts the built NPTServer as a process, in a working folder of the test's own whose
    /// temp folder (for the log file) is the working folder too.
    /// </summary>
    internal static class ServerProcess
    {
        public static Process Start(string workDir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(typeof(PipeServer).Assembly.Location);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["TMPDIR"] = workDir;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the program to its end and returns what it printed.
        /// </summary>
        public static string Run(string workDir, out int exitCode, params string[] args)
        {
            using (Process process = Start(workDir, args))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000), "NPTServer did not end");
                exitCode = process.ExitCode;
                return output;
            }
        }

        public static string NewWorkDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "npt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
