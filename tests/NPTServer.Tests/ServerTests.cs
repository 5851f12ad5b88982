using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NPTServer.Tests
{
    /// <summary>
    /// Server mode, as the parent tool drives it: the built program started with -n, -p and -s.
    /// </summary>
    public class ServerTests
    {
        private static string LogFile
        {
            get { return Path.Combine(Path.GetTempPath(), "NPTServer.log"); }
        }

        private static List<string> ReadUntilOk(PipeSession session)
        {
            List<string> lines = new List<string>();
            string line;
            while ((line = session.Read()) != "OK")
            {
                Assert.NotNull(line);
                lines.Add(line);
            }
            return lines;
        }

        [Fact]
        public void ExampleSessionWritesWrappedFilesAndReportsProblemsOnce()
        {
            string outDir = ServerProcess.NewWorkDir();
            string pipe = ServerProcess.NewPipeName();
            // The README's session, with the output folder of this test and the example's last
            // FINISH and EXIT left for the test to send.
            List<string> lines = File.ReadAllLines(Path.Combine(ServerProcess.RepoRoot, "stubs/example/session.txt")).ToList();
            lines[lines.IndexOf("BASEDIR") + 1] = outDir;
            lines.RemoveRange(lines.Count - 2, 2);
            string document = lines[lines.IndexOf("ctrl.c") + 1];

            using (Process server = ServerProcess.Start(ServerProcess.RepoRoot, "-n", pipe, "-p", Environment.ProcessId.ToString(), "-s", "stubs/example/frame.xsl"))
            {
                try
                {
                    using (PipeSession session = ServerProcess.Connect(pipe))
                    {
                        session.Send(lines.ToArray());
                        session.Send("FILE", "../outside.c", document, "FINISH");
                        // PING and the seven settings of the session each answer OK.
                        for (int i = 0; i < 8; i++)
                        {
                            Assert.Equal("OK", session.Read());
                        }
                        List<string> problems = ReadUntilOk(session);
                        Assert.Contains("bad.c", problems);
                        Assert.Contains("../outside.c", problems);
                        Assert.DoesNotContain("ctrl.c", problems);
                        Assert.DoesNotContain("types.c", problems);

                        session.Send("FINISH");
                        Assert.Empty(ReadUntilOk(session));

                        // EXIT waits for the running transformation before the process ends.
                        session.Send("FILE", "last.c", document, "EXIT");
                        ServerProcess.AssertEnds(server);
                    }
                }
                finally
                {
                    server.Kill();
                }
            }

            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(outDir), "outside.c")));
            Assert.True(File.Exists(Path.Combine(outDir, "last.c")));
            foreach (string name in new[] { "ctrl.c", "types.c" })
            {
                string text = File.ReadAllText(Path.Combine(outDir, name));
                Assert.EndsWith("\r\n", text);
                string[] outputLines = text.Substring(0, text.Length - 2).Split("\r\n");
                // A string literal is cut at the limit column, then continued with a backslash.
                Assert.All(outputLines, line => Assert.False(line.Contains('\n') || line.TrimEnd('\\').Length > 60, line));
            }
            // 18 blanks of indent are capped at MaxIndent 4 times the TAB width 3.
            Assert.Contains("\r\n            ctrl_state = ctrl_next;\r\n", File.ReadAllText(Path.Combine(outDir, "ctrl.c")));
            Assert.Contains("NamedPipe    : " + pipe, File.ReadAllText(LogFile));
        }

        [Fact]
        public void BadClientsAndAMissingStylesheetLeaveTheServerServing()
        {
            string pipe = ServerProcess.NewPipeName();
            string workDir = ServerProcess.NewWorkDir();
            using (Process server = ServerProcess.Start(workDir, "-n", pipe, "-p", Environment.ProcessId.ToString(), "-s", "missing.xsl", "-q"))
            {
                try
                {
                    using (PipeSession session = ServerProcess.Connect(pipe))
                    {
                        session.Send("LineLength", "sixty");
                        Assert.Null(session.Read());
                    }
                    using (PipeSession session = ServerProcess.ConnectAgain(pipe))
                    {
                        session.Send("FILE", "a.c", "<a/>", "FILE", "b.c", "<b/>", "FINISH");
                        Assert.Equal(new[] { "a.c" }, ReadUntilOk(session));
                    }
                    // The last client left without EXIT; this one ends the server.
                    using (PipeSession session = ServerProcess.ConnectAgain(pipe))
                    {
                        session.Send("EXIT");
                        ServerProcess.AssertEnds(server);
                        Assert.Equal(0, server.ExitCode);
                    }
                }
                finally
                {
                    server.Kill();
                }
            }
            Assert.Empty(Directory.GetFiles(workDir));
            Assert.DoesNotContain(pipe, File.Exists(LogFile) ? File.ReadAllText(LogFile) : "");
        }

        [Fact]
        public void FilesWithoutSettingsAndWithASchemaErrorKeepTheServerGoing()
        {
            string outDir = ServerProcess.NewWorkDir();
            string pipe = ServerProcess.NewPipeName();
            string document = "<SourceFile xmlns=\"http://www.tornetec.example/TargetLink\" name=\"d.c\"><Config module=\"d\"/>"
                + "<Line>" + new string('x', 90) + " = " + new string('y', 20) + ";</Line></SourceFile>";
            using (Process server = ServerProcess.Start(ServerProcess.RepoRoot, "-n", pipe, "-p", Environment.ProcessId.ToString(), "-s", "stubs/example/frame.xsl", "-q"))
            using (PipeSession session = ServerProcess.Connect(pipe))
            {
                try
                {
                    // No TAB, LineLength or MaxIndent: the declared defaults apply.
                    session.Send("BASEDIR", outDir, "FILE", "d.c", document, "FINISH");
                    Assert.Equal("OK", session.Read());
                    Assert.Empty(ReadUntilOk(session));

                    // A deep comment with a word longer than the line fails the post-processor; the
                    // file is reported, and the server goes on.
                    session.Send("LineLength", "60", "FILE", "f.c", "<SourceFile xmlns=\"http://www.tornetec.example/TargetLink\" name=\"f.c\"><Line>"
                        + new string(' ', 30) + "// see " + new string('p', 70) + "</Line></SourceFile>", "FINISH");
                    Assert.Equal("OK", session.Read());
                    Assert.Equal(new[] { "f.c" }, ReadUntilOk(session));

                    // The schemas are not in this namespace: each FILE fails, and its transformer
                    // is put back, so more FILEs than transformers still end.
                    string schemas = Path.Combine(ServerProcess.RepoRoot, "stubs/tlroot/Matlab/Tl/XML/CodeGen/Schemas/");
                    session.Send("TLUri", "urn:other", "CodeSchema", schemas + "TL_CSourceCode.xsd", "ConfigSchema", schemas + "TL_CConfig.xsd");
                    for (int i = 0; i <= Environment.ProcessorCount; i++)
                    {
                        session.Send("FILE", "e" + i + ".c", document);
                    }
                    session.Send("FINISH");
                    for (int i = 0; i < 3; i++)
                    {
                        Assert.Equal("OK", session.Read());
                    }
                    Assert.Equal(new[] { "e0.c" }, ReadUntilOk(session));
                    // A transformer put back after the failure does not take the file unvalidated.
                    Assert.Empty(Directory.GetFiles(outDir, "e*.c"));

                    // A missing schema file fails the FILE in the same way, and the session goes on;
                    // its first problem was reported already.
                    session.Send("CodeSchema", schemas + "missing.xsd", "FILE", "m.c", document, "FINISH");
                    Assert.Equal("OK", session.Read());
                    Assert.Empty(ReadUntilOk(session));
                }
                finally
                {
                    server.Kill();
                }
            }
            Assert.Equal("/* File: d.c, module: d */\r\n" + new string('x', 90) + " =\r\n " + new string('y', 20) + ";\r\n",
                File.ReadAllText(Path.Combine(outDir, "d.c")));
        }

        [Fact]
        public void TheServerEndsWithItsParent()
        {
            using (Process parent = Process.Start("sleep", "60"))
            using (Process server = ServerProcess.Start(ServerProcess.NewWorkDir(), "-n", ServerProcess.NewPipeName(), "-p", parent.Id.ToString(), "-s", "x.xsl", "-q"))
            {
                Assert.False(server.WaitForExit(1000));
                parent.Kill();
                parent.WaitForExit();
                ServerProcess.AssertEnds(server);
            }

            Process gone = Process.Start("true");
            gone.WaitForExit();
            int exitCode;
            ServerProcess.Run(ServerProcess.NewWorkDir(), out exitCode, "-n", ServerProcess.NewPipeName(), "-p", gone.Id.ToString(), "-q");
            Assert.Equal(0, exitCode);
        }
    }
}
