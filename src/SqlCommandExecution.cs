using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace WellaNor.Tools.DsqlCmd
{
    /// <summary>
    /// SqlCommandExecution
    /// </summary>
    internal static class SqlCommandExecution
    {
        /// <summary>
        /// ExecuteSQLScript
        /// </summary>
        /// <param name="sqlFile">script file path</param>
        /// <param name="sqlConn">sql connection</param>
        /// <param name="sqlErrorMessage">sql error string to return</param>
        /// <param name="searchReplaceTexts">search and replace texts</param>
        /// <param name="isTerminatedBatch">terminated batch?</param>
        /// <returns>true if success, else false</returns>
        public static bool ExecuteSQLScript(string sqlFile,
                                            SqlConnection sqlConn,
                                            out string sqlErrorMessage,
                                            List<string> searchReplaceTexts,
                                            Boolean isTerminatedBatch)
        {
            //check file existence
            if (!File.Exists(sqlFile))
            {
                sqlErrorMessage = string.Format(CultureInfo.InvariantCulture,
                                                DSqlCommandResource.ErrorLocatingSqlScript,
                                                sqlFile);
                return false;
            }

            string searchString = string.Empty;
            string replaceText = string.Empty;
            bool isSetVariable = false;
            // An empty list skips substitution, so $(name) markers are sent to the server
            // unchanged.
            if (searchReplaceTexts.Count != 0)
            {
                isSetVariable = true;
            }

            StreamReader sr;
            string sqlText;

            sqlErrorMessage = string.Empty;

            //read sql script file
            try
            {
                using (FileStream stream = new FileStream(sqlFile, FileMode.Open, FileAccess.Read))
                {
                    sr = new StreamReader(stream);
                    sqlText = sr.ReadToEnd();

                    //remove "On Error" text
                    sqlText = Regex.Replace(sqlText,
                                   ":On Error exit",
                                    string.Empty,
                                    RegexOptions.IgnoreCase);

                    //var pre-processing, replace the string with specific replace text
                    if (isSetVariable == true)
                    {
                        foreach (var searchReplaceText in searchReplaceTexts)
                        {
                            if (string.IsNullOrEmpty(searchReplaceText))
                            {
                                continue;
                            }

                            var text = searchReplaceText.Split('=');
                            // Only texts with exactly one '=' are used; "a=b=c" gives an empty
                            // pattern, and the replace below leaves the text unchanged.
                            searchString = (text.Length == 2) ? text[0] : string.Empty;
                            if (!string.IsNullOrEmpty(searchString))
                            {
                                // Name and value are taken literally. Example: "Db=Sales" replaces
                                // every "$(Db)" with "Sales".
                                searchString = @"\$\(" + Regex.Escape(searchString) + @"\)";
                            }
                            replaceText = (text.Length == 2) ? text[1].Replace("$", "$$") : string.Empty;
                            sqlText = Regex.Replace(sqlText,
                                   searchString,
                                    replaceText);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                sqlErrorMessage = string.Format(CultureInfo.InvariantCulture,
                                                DSqlCommandResource.ErrorReadingSqlScript,
                                                e.Message);
                    
                return false;
            }

            //execute sql
            try
            {
                // The handler of an earlier call is removed first, so each server message is printed
                // once however many scripts run.
                sqlConn.InfoMessage -=
                    new SqlInfoMessageEventHandler(SqlConnInfoMessage);
                sqlConn.InfoMessage +=
                    new SqlInfoMessageEventHandler(SqlConnInfoMessage);

                //append go at the end of the sql batch
                sqlText += "\nGO";
                string sqlBatch = string.Empty;
                SqlCommand myCommand = new SqlCommand(string.Empty, sqlConn);
                try
                {
                    sqlConn.Open();

                    // Splitting on both '\n' and '\r' and dropping empty entries handles CRLF
                    // files and skips blank lines.
                    foreach (string sqlLine in sqlText.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A line that is only GO, in any case, ends a batch; so does any line
                        // starting with "GO-" followed by more dashes.
                        if (sqlLine.ToUpperInvariant().Trim() == "GO"
                            || Regex.Match(sqlLine, @"^\s*GO-+", RegexOptions.IgnoreCase).Success)
                        {
                            // Consecutive GO lines produce no empty command.
                            if (!string.IsNullOrEmpty(sqlBatch))
                            {
                                // Each batch may run for up to 600 seconds before the client gives
                                // up.
                                myCommand.CommandTimeout = 600;
                                myCommand.CommandText = sqlBatch;
                                try
                                {
                                    myCommand.ExecuteNonQuery();
                                }
                                catch (SqlException e)
                                {
                                    sqlErrorMessage = string.Format(CultureInfo.InvariantCulture,
                                                                    DSqlCommandResource.ErrorExecutingSqlScript,
                                                                    e.Message);

                                    //check if the batch must be terminated
                                    if (isTerminatedBatch)
                                    {
                                        return false;
                                    }
                                    else
                                    {
                                        // Without -b the failing batch is dropped and the next
                                        // batch runs; the message kept is that of the last
                                        // failure, and the method returns false at the end.
                                        sqlBatch = string.Empty;
                                        continue;
                                    }
                                }
                                
                                sqlBatch = string.Empty;
                            }
                        }
                        else
                        {
                            // Lines are rejoined with "\n", so original CRLF endings inside a
                            // batch become LF.
                            sqlBatch += sqlLine +"\n";
                        }
                    }
                }
                finally
                {
                    myCommand.Dispose();
                    // Closed here, so the early return with -b closes it too and a next Open
                    // succeeds.
                    sqlConn.Close();
                }
            }
            catch (SqlException e)
            {
                sqlErrorMessage = string.Format(CultureInfo.InvariantCulture,
                                                DSqlCommandResource.ErrorExecutingSqlScript,
                                                e.Message);
                return false;
            }
            
            return string.IsNullOrEmpty(sqlErrorMessage);
        }

        /// <summary>
        /// SqlConnInfoMessage
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event object</param>
        private static void SqlConnInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            // Prints PRINT output and low-severity server messages as they arrive.
            Console.WriteLine(e.Message);
        }
    }
}
