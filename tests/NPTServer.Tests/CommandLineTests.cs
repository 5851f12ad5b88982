/*
 * Runs the built server in a new work directory twice, once with -N and a pipe name, once with no
 * arguments; each run must exit with code 0.
 */
using Xunit;

namespace NPTServer.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void WithoutParentOrArgumentsTheServerEndsAtOnce()
        {
            string dir = ServerProcess.NewWorkDir();
            int exitCode;

            string output = ServerProcess.Run(dir, out exitCode, "-N", "somepipe");
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("wrong usage", output);

            // With no arguments the usage message is printed, yet the exit code still stays 0.
            output = ServerProcess.Run(dir, out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("NPTServer: wrong usage!", output);
        }
    }
}
