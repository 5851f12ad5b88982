/*
 * Runs the built server in debug mode on the example stylesheet and files under the repository's
 * stubs folder, each test in a new work directory, and checks both the printed output and the
 * written C file. Output names such as wrapped.c are relative, so they land in the process's
 * working directory, where the asserts read them back.
 */
using System.IO;
using System.Text;
using Xunit;

namespace NPTServer.Tests
{
    /// <summary>
    /// Debug mode: the built program started with -d on one XML file or one C file.
    /// </summary>
    public class DebugTests
    {
        private static string Example(string name)
        {
            return Path.Combine(ServerProcess.RepoRoot, "stubs", "example", name);
        }

        [Fact]
        public void OneXmlFileIsTransformedWithOrWithoutLineLengthProcessing()
        {
            string dir = ServerProcess.NewWorkDir();
            int exitCode;
            // With -l and -m 60 the long #define is expected to break after the plus, with a
            // trailing backslash, a CRLF and one blank of indent.
            string output = ServerProcess.Run(dir, out exitCode, "-d", "-s", Example("frame.xsl"), "-f", Example("ctrl.xml"),
                                              "-o", "wrapped.c", "-l", "-m", "60", "-t", "3", "-q");
            Assert.Contains("Trafo finished", output);
            Assert.Contains("#define CTRL_TABLE_ENTRIES (CTRL_BASE_OFFSET +\\\r\n CTRL_SCALE_FACTOR * CTRL_CHANNELS)\r\n",
                            File.ReadAllText(Path.Combine(dir, "wrapped.c")));

            // Without -l and -m the same #define stays on one line.
            ServerProcess.Run(dir, out exitCode, "-d", "-s", Example("frame.xsl"), "-f", Example("ctrl.xml"), "-o", "plain.c", "-q");
            Assert.Contains("#define CTRL_TABLE_ENTRIES (CTRL_BASE_OFFSET + CTRL_SCALE_FACTOR * CTRL_CHANNELS)",
                            File.ReadAllText(Path.Combine(dir, "plain.c")));

            // Leaving out -f makes the run report the missing XML file name instead of
            // transforming.
            output = ServerProcess.Run(dir, out exitCode, "-d", "-s", Example("frame.xsl"), "-o", "none.c", "-q");
            Assert.Contains("no XML-Filename given", output);
        }

        [Fact]
        public void OneCFileIsOnlyLineLengthProcessed()
        {
            string dir = ServerProcess.NewWorkDir();
            File.WriteAllText(Path.Combine(dir, "in.c"), "{\r\n                  value = first_operand + second_operand;\r\n}\r\n");
            int exitCode;
            // With -x 2 and -t 3 the 18-blank indent is capped at 2 × 3 = 6 blanks, and the line
            // then breaks at 30 columns after the plus.
            ServerProcess.Run(dir, out exitCode, "-d", "-c", "in.c", "-o", "out.c", "-m", "30", "-x", "2", "-t", "3", "-q");
            Assert.Equal("{\r\n      value = first_operand +\r\n      second_operand;\r\n}\r\n",
                         Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "out.c"))));
        }

        [Fact]
        public void SchemasUnderARootValidateTheDocument()
        {
            string dir = ServerProcess.NewWorkDir();
            string root = Path.Combine(ServerProcess.RepoRoot, "stubs", "tlroot") + Path.DirectorySeparatorChar;
            int exitCode;
            string output = ServerProcess.Run(dir, out exitCode, "-d", "-s", Example("frame.xsl"), "-f", Example("ctrl.xml"), "-o", "valid.c", "-r", root, "-q");
            Assert.DoesNotContain("Trafo Exception", output);
            Assert.True(File.Exists(Path.Combine(dir, "valid.c")));

            // This hand-written document is expected to fail validation against the schemas under
            // the root, which shows as a Trafo Exception.
            File.WriteAllText(Path.Combine(dir, "invalid.xml"), "<SourceFile xmlns=\"http://www.tornetec.example/TargetLink\" name=\"x\"><Line>x</Line></SourceFile>");
            output = ServerProcess.Run(dir, out exitCode, "-d", "-s", Example("frame.xsl"), "-f", "invalid.xml", "-o", "invalid.c", "-r", root, "-q");
            Assert.Contains("Trafo Exception", output);
        }
    }
}
