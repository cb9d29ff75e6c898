/*
 * Builds the database connection that every script run shares. Each constructor fills a connection
 * string from a resource template and wraps it in a SqlConnection, which it does not open;
 * SqlCommandExecution opens and closes SqlConnectionObject around each script. The two-argument
 * form takes only the instance and database, while the four-argument form also takes a user and
 * password.
 */
using System.Data.SqlClient;
using System.Globalization;

namespace WellaNor.Tools.DsqlCmd
{
    /// <summary>
    /// database connection info
    /// </summary>
    internal class DatabaseConnectionInfo
    {
        /// <summary>
        /// trusted connection, build the connection string
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="databaseName"></param>
        public DatabaseConnectionInfo(string instance, string databaseName)
        {
            // The instance and database name are passed as format arguments 0 and 1; a null
            // argument formats as an empty string.
            DatabaseConnectionString = string.Format(CultureInfo.InvariantCulture,
                                                     DSqlCommandResource.TrustedDatabaseConnectionString,
                                                     instance,
                                                     databaseName);
            // The connection is built once from the string, so setting DatabaseConnectionString
            // later does not change SqlConnectionObject.
            SqlConnectionObject = new SqlConnection(DatabaseConnectionString);
        }

        /// <summary>
        /// user-defined connection, build the connection string
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="databaseName"></param>
        /// <param name="databaseUser"></param>
        /// <param name="databasePassword"></param>
        public DatabaseConnectionInfo(string instance,
                                      string databaseName,
                                      string databaseUser,
                                      string databasePassword)
        {
            // The user and password are format arguments 2 and 3, after the instance and database
            // name, so both end up in the text of the connection string.
            DatabaseConnectionString = string.Format(CultureInfo.InvariantCulture,
                                                     DSqlCommandResource.SqlDatabaseConnectionString,
                                                     instance,
                                                     databaseName,
                                                     databaseUser,
                                                     databasePassword);
            SqlConnectionObject = new SqlConnection(DatabaseConnectionString);
        }

        /// <summary>
        /// DatabaseConnectionString
        /// </summary>
        public string DatabaseConnectionString { get; set; }

        /// <summary>
        /// SqlConnectionObject
        /// </summary>
        public SqlConnection SqlConnectionObject { get; set; }
    }
}
