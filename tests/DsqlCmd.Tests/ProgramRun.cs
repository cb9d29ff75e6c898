using System;
using System.Diagnostics;
using System.IO;

namespace WellaNor.Tools.DsqlCmd.Tests
{
    /// <summary>
    /// Runs the built program as its own process, as a user does: CommandLineParser keeps static
    /// state, so each parse needs a process of its own. Its NTLM_USER_FILE is stubs/ntlm-users, the
    /// stand-in's Windows logon.
    /// </summary>
    internal static class ProgramRun
    {
        private static readonly string Scripts = Directory.CreateTempSubdirectory("dsqlcmd-tests").FullName;

        /// <summary>
        /// Writes a script file and returns its path.
        /// </summary>
        public static string Script(string name, string sql)
        {
            string path = Path.Combine(Scripts, name);
            File.WriteAllText(path, sql);
            return path;
        }

        public static (string Output, int ExitCode) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            {
                root = root.Parent;
            }
            start.Environment["NTLM_USER_FILE"] = Path.Combine(root.FullName, "stubs", "ntlm-users");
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
