using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using torneTec.TargetLink.Xcg;
using Xunit;

namespace NPTServer.Tests
{
    /// <summary>
    /// Starts the built NPTServer as a process and talks to it over its pipe; every wait is bounded.
    /// </summary>
    internal static class ServerProcess
    {
        public const int Timeout = 30000;

        public static readonly string RepoRoot = FindRepoRoot();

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
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the program to its end and returns what it printed.
        /// </summary>
        public static string Run(string workDir, out int exitCode, params string[] args)
        {
            using (Process process = Start(workDir, args))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                AssertEnds(process);
                exitCode = process.ExitCode;
                return output.Result;
            }
        }

        public static void AssertEnds(Process process)
        {
            Assert.True(process.WaitForExit(Timeout), "NPTServer did not end");
        }

        public static string NewWorkDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "npt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string NewPipeName()
        {
            return "npt" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Connects to the server's pipe; the caller sends lines and reads the answers.
        /// </summary>
        public static PipeSession Connect(string pipeName)
        {
            return new PipeSession(pipeName);
        }

        /// <summary>
        /// Connects as a next client and waits for PING's OK. On Linux a client that connects while
        /// the server still closes the previous session is reset, so it connects again.
        /// </summary>
        public static PipeSession ConnectAgain(string pipeName)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                PipeSession session = new PipeSession(pipeName);
                try
                {
                    session.Send("PING");
                    if (session.Read() == "OK")
                    {
                        return session;
                    }
                }
                catch (IOException)
                {
                }
                session.Dispose();
                System.Threading.Thread.Sleep(100);
            }
            throw new TimeoutException("NPTServer does not serve a next client");
        }

        private static string FindRepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }

    internal sealed class PipeSession : IDisposable
    {
        private readonly NamedPipeClientStream m_pipe;
        private readonly StreamReader m_reader;
        private readonly StreamWriter m_writer;

        public PipeSession(string pipeName)
        {
            m_pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            m_pipe.Connect(ServerProcess.Timeout);
            m_reader = new StreamReader(m_pipe);
            m_writer = new StreamWriter(m_pipe) { AutoFlush = true };
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines)
            {
                m_writer.WriteLine(line);
            }
        }

        /// <summary>
        /// The next answer line, or null when the server closed the connection.
        /// </summary>
        public string Read()
        {
            Task<string> line = m_reader.ReadLineAsync();
            try
            {
                Assert.True(line.Wait(ServerProcess.Timeout), "no answer from NPTServer");
            }
            catch (AggregateException e) when (e.InnerException is IOException)
            {
                return null;
            }
            return line.Result;
        }

        public void Dispose()
        {
            m_pipe.Dispose();
        }
    }
}
