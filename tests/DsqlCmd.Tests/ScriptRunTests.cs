using Xunit;
using static WellaNor.Tools.DsqlCmd.Tests.ProgramRun;

namespace WellaNor.Tools.DsqlCmd.Tests
{
    /// <summary>
    /// Script runs against the SQL Server stand-in that stubs/start.sh starts; scripts are
    /// PostgreSQL SQL, and RAISE NOTICE stands for PRINT.
    /// </summary>
    public class ScriptRunTests
    {
        /// <summary>
        /// Wraps an SQL expression in a DO block that raises it as a notice; for example,
        /// Notice("'x'") shows up in the output as the line x.
        /// </summary>
        private static string Notice(string text) => $"DO $$ BEGIN RAISE NOTICE '%', {text}; END $$;\n";

        [Fact]
        public void TrustedLoginRunsScriptsInOrderSplitOnGo()
        {
            // Mixes lower-case go with GO and CRLF line ends. The line comment containing go-live
            // must not split its batch, or the count would not come out as 2.
            string first = Script("trusted1.sql", ":On Error exit\r\nDROP TABLE IF EXISTS trusted_run;\r\n"
                + "CREATE TABLE trusted_run (id int);\r\ngo\r\nINSERT INTO trusted_run -- go-live rows\r\nVALUES (1), (2);\r\nGO\r\n");
            string second = Script("trusted2.sql", Notice("'trusted_run rows: ' || (SELECT count(*) FROM trusted_run)"));

            // Neither -U nor -P is given, and the -d value is written straight after its option.
            var (output, exitCode) = Run("-S", "127.0.0.1", "-i", first + ";" + second, "-ddsqlcmd");

            int firstDone = output.IndexOf($"Script '{first}' executed successfully.");
            int notice = output.IndexOf("trusted_run rows: 2\n");
            // IndexOf gives -1 for a missing text, hence the 0 <= firstDone check. The trailing \n
            // makes "rows: 2" match a count of exactly 2, not 20.
            Assert.True(0 <= firstDone && firstDone < notice && notice < output.IndexOf($"Script '{second}' executed successfully."), output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void SqlLoginIsCheckedByTheServer()
        {
            string script = Script("sqllogin.sql", Notice("'logged in as ' || current_user"));

            var (output, exitCode) = Run("-S", "localhost", "-d", "dsqlcmd", "-U", "dsqluser", "-P", "dsqlpass", "-i", script);
            Assert.Contains("logged in as dsqluser", output);
            Assert.Equal(0, exitCode);

            (output, _) = Run("-S", "localhost", "-d", "dsqlcmd", "-U", "dsqluser", "-P", "wrong", "-i", script);
            // The PostgreSQL error text reaches the output, and no script counts as run.
            Assert.Contains("password authentication failed for user \"dsqluser\"", output);
            Assert.DoesNotContain("executed successfully", output);
        }

        [Fact]
        public void VariablesReplaceEachName()
        {
            // $(Table) appears three times across two batches, so every occurrence must be
            // replaced; -v takes both pairs after one flag.
            string script = Script("vars.sql", "DROP TABLE IF EXISTS $(Table);\nCREATE TABLE $(Table) AS SELECT $(Value) AS v;\nGO\n"
                + Notice("'value ' || (SELECT v FROM $(Table))"));

            var (output, _) = Run("-S", "127.0.0.1", "-d", "dsqlcmd", "-i", script, "-v", "Table=vars_run", "Value=42");

            Assert.Contains("value 42", output);
        }

        [Fact]
        public void MissingScriptIsReportedAndTheNextScriptRuns()
        {
            string present = Script("present.sql", Notice("'after the missing one'"));
            // A path in the same folder that was never written.
            string missing = present.Replace("present.sql", "missing.sql");

            var (output, exitCode) = Run("-S", "127.0.0.1", "-d", "dsqlcmd", "-i", missing + ";" + present);

            Assert.Contains($"Error: the script '{missing}' cannot be located.", output);
            Assert.Contains("after the missing one", output);
            // A missing script is reported but still leaves exit code 0.
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void FirstFailingBatchEndsTheRunWithOptionB()
        {
            string failing = Script("failing.sql", "SELECT 1 / 0;\nGO\n" + Notice("'batch after the failure'"));
            string next = Script("next.sql", Notice("'script after the failure'"));

            var (output, exitCode) = Run("-S", "127.0.0.1", "-d", "dsqlcmd", "-b", "-i", failing, "-i", next);

            // With -b, the failure in the first batch ends the whole run: the output is only the
            // error line, with no later notice.
            Assert.Equal("Error executing the script: division by zero\n", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void CombinedOptionKeepsItsValueAndEachMessagePrintsOnce()
        {
            string first = Script("once1.sql", Notice("'first script'"));
            string second = Script("once2.sql", Notice("'second script'"));

            // Values joined to their options; a "cannot be located" message would mean a path was
            // misread.
            var (output, exitCode) = Run("-S127.0.0.1", "-ddsqlcmd", "-b", "-i", first + ";" + second);

            Assert.DoesNotContain("cannot be located", output);
            // The notice must appear on exactly one line, so printing it twice fails.
            Assert.Single(output.Split('\n'), line => line == "second script");
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void FailingBatchIsReportedAndTheRunGoesOnWithoutOptionB()
        {
            string failing = Script("reported.sql", "SELECT 1 / 0;\nGO\n" + Notice("'batch after the failure'"));
            string next = Script("goeson.sql", Notice("'script after the failure'"));

            var (output, exitCode) = Run("-S", "127.0.0.1", "-d", "dsqlcmd", "-i", failing, "-i", next);

            // The failing script's later batch still runs, and its notice prints before the error
            // line. Only the next script gets a success line.
            Assert.Equal("batch after the failure\nError executing the script: division by zero\nscript after the failure\n"
                + $"Script '{next}' executed successfully.\n", output);
            Assert.Equal(0, exitCode);
        }
    }
}
