/*
 * Checks how DsqlCmd answers help requests and invalid command lines. Each case runs the program
 * as its own process through ProgramRun.Run, then checks the start of the combined output and the
 * exit code.
 */
using Xunit;

namespace WellaNor.Tools.DsqlCmd.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The empty InlineData passes no arguments at all, so a bare run must print the same help
        /// text as -Help.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("-Help")]
        public void HelpIsPrintedWithExitCodeZero(params string[] args)
        {
            var (output, exitCode) = ProgramRun.Run(args);
            Assert.StartsWith("DsqlCmd: runs SQL script files", output);
            Assert.Contains("-Help", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void UnknownOptionIsReportedBeforeTheHelp()
        {
            // Invalid input gives exit code 1 and prints its own message before the usage text,
            // while help alone exits with 0.
            var (output, exitCode) = ProgramRun.Run("-x");
            Assert.StartsWith("Option 'x' is invalid.", output);
            Assert.Contains("Usage: DsqlCmd", output);
            Assert.Equal(1, exitCode);

            // A script named without -i is a stray argument, also after -S or -d closes a -v list,
            // and after a switch.
            (output, _) = ProgramRun.Run("-v", "Table=t", "-S", "127.0.0.1", "-d", "dsqlcmd", "a.sql");
            Assert.StartsWith("Option 'a.sql' is invalid.", output);
            (output, _) = ProgramRun.Run("-b", "a.sql");
            Assert.StartsWith("Option 'a.sql' is invalid.", output);
        }

        [Fact]
        public void TrustedConnectionAndSqlLoginAreMutuallyExclusive()
        {
            var (output, exitCode) = ProgramRun.Run("-S", "127.0.0.1", "-E", "-U", "dsqluser");
            Assert.StartsWith("Option -E and option -U, -P are mutually exclusive", output);
            Assert.Contains("Usage: DsqlCmd", output);
            Assert.Equal(1, exitCode);
        }
    }
}
