using Xunit;

namespace WellaNor.Tools.DsqlCmd.Tests
{
    public class CommandLineTests
    {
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
            var (output, _) = ProgramRun.Run("-x");
            Assert.StartsWith("Option 'x' is invalid.", output);
            Assert.Contains("Usage: DsqlCmd", output);
        }

        [Fact]
        public void TrustedConnectionAndSqlLoginAreMutuallyExclusive()
        {
            var (output, _) = ProgramRun.Run("-S", "127.0.0.1", "-E", "-U", "dsqluser");
            Assert.StartsWith("Option -E and option -U, -P are mutually exclusive", output);
            Assert.Contains("Usage: DsqlCmd", output);
        }
    }
}
