/*
 * Runs as the console entry point: it parses the arguments into a CommandLineInfo, picks a
 * connection, then runs each collected script file in turn and returns the process exit code.
 * Parsing fills the static lists CommandLineParser.SqlScripts and VoptionValue, which Main reads
 * only after Parse returns; every script receives the same variable list. Help exits with 0, while
 * a parse error, or the first failing script under -b, exits with 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
[assembly: SecurityTransparent]

namespace WellaNor.Tools.DsqlCmd
{
    /// <summary>
    /// the start entry of the DSqlCmdTool
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// the command line info
        /// </summary>
        /// <returns></returns>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                return DisplayHelp();
            }
            string errorMessage;
            DatabaseConnectionInfo databaseConnectionInfo;
            CommandLineInfo parseResult = new CommandLineInfo();
            if (!CommandLineParser.Parse(args, parseResult, out errorMessage))
            {
                Console.WriteLine(errorMessage);
                // A parse error prints the message and the help text and returns 1.
                DisplayHelp();
                return 1;
            }

            if (parseResult.Help == true)
            {
                return DisplayHelp();
            }

            // The two-argument constructor is used when -E is set or neither -U nor -P was given;
            // the parser rejects -E combined with -U or -P. If only -U is given, the four-argument
            // constructor still runs, with P unset.
            if (parseResult.E 
                || (string.IsNullOrEmpty(parseResult.U) 
                && string.IsNullOrEmpty(parseResult.P)))
            {
                databaseConnectionInfo = new DatabaseConnectionInfo(
                    parseResult.S,
                    parseResult.d);
            }
            else
            {
                databaseConnectionInfo = new DatabaseConnectionInfo(
                    parseResult.S,
                    parseResult.d,
                    parseResult.U,
                    parseResult.P);
            }

            //iterate through a List of Sql scripts to execute.
            bool executionResult = false;

            // Scripts run in the order -i listed them, and an empty list runs nothing and returns
            // 0.
            foreach (var sqlScript in CommandLineParser.SqlScripts)
            {
                executionResult = SqlCommandExecution.ExecuteSQLScript(
                    sqlScript,
                    databaseConnectionInfo.SqlConnectionObject,
                    out errorMessage,
                    CommandLineParser.VoptionValue,
                    parseResult.b);
                if (executionResult == false)
                {
                    Console.WriteLine(errorMessage);
                    // With -b the first failing script ends the run with exit code 1. Without -b,
                    // for -i a.sql;b.sql with a.sql failing, the message is printed, b.sql still
                    // runs, and Main returns 0.
                    if (parseResult.b == true)
                    {
                        return 1;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                                    DSqlCommandResource.SqlExecutedSuccessfullyMessage,
                                                    sqlScript)
                                                    );
                }
            }
            return 0;
        }

        /// <summary>
        /// Displays "help" message for command line
        /// </summary>
        static int DisplayHelp()
        {
            Console.WriteLine(DSqlCommandResource.UsageTitle);
            Console.WriteLine(DSqlCommandResource.CommandSyntax);
            Console.WriteLine(DSqlCommandResource.CommandSyntaxTip);
            return 0;
        }
    }
}
