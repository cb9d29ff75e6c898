using System;
using System.Diagnostics;
using System.IO;

namespace WellaNor.Tools.DsqlCmd.Tests
{
    /// <summary>
    /// Runs the built program as its own process, as a user does: CommandLineParser keeps static
    /// state, so each parse needs a process of its own.
    /// </summary>
    internal static class ProgramRun
    {
        public static (string Output, int ExitCode) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DsqlCmd.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output + error.Result, process.ExitCode);
        }
    }
}
