/*
 * Static helpers that read the application's config file and turn its entries into SQL connections
 * or report connection info. The default database is found in two steps: the app setting under
 * DEFAULT_DATABASE_KEY names a connection-strings entry, and that entry's connection string is
 * then used. GetConnectionInfo takes that string apart with case-insensitive regular expressions
 * rather than opening a connection.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using CrystalDecisions.Shared;


namespace SelvoLix
{
    public class Configuration
    {
        /// <summary>
        /// Its value is the name of a connection-strings entry, not a connection string itself.
        /// </summary>
        public const string DEFAULT_DATABASE_KEY = "LANSARALinkOnline_DefaultDatabase";
        /// <summary>
        /// Further app-setting keys, read through GetAppSettingsKey like any other key.
        /// </summary>
        public const string REPORT_ROOT_DIR_KEY = "ReportRootDir";
        public const string REPORT_SAVE_PATH_KEY = "ReportSavePath";
        public const string REPORT_DOWNLOAD_PATH_KEY = "ReportDownloadPath";
        public const string REPORT_FAX_PATH_KEY = "ReportFaxPath";
       

        #region Connection Info
        public static ConnectionInfo GetDefaultConnectionInfo()
        {
            return GetConnectionInfo(GetDefaultDatabaseConnection());
        }
        /// <summary>
        /// Each value runs up to the next semicolon, and an absent key gives an empty string.
        /// Example: "Server=db1;Initial Catalog=Sales;User ID=app;Password=pw" has no Data Source,
        /// so server comes from the fallback as "db1", with database "Sales", user "app" and
        /// password "pw".
        /// </summary>
        public static ConnectionInfo GetConnectionInfo(string connection)
        {
            var connectionString = GetConnectionString(connection);

            // Keys match in any case, as in a connection string; "server=" is tried when there is
            // no "Data Source=".
            var server = RegExMatchGroup(connectionString, "Data Source=([^;]+)(?:.*)");

            if (server.Length == 0)
                server = RegExMatchGroup(connectionString, "server=([^;]+)(?:.*)");

            var database = RegExMatchGroup(connectionString, "database=([^;]+)(?:.*)");
            if (database.Length == 0)
                database = RegExMatchGroup(connectionString, "initial catalog=([^;]+)(?:.*)");

            var userName = RegExMatchGroup(connectionString, "user id=([^;]+)(?:.*)");
            var password = RegExMatchGroup(connectionString, "password=([^;]+)(?:.*)");

            return new ConnectionInfo() { ServerName = server, DatabaseName = database, UserID = userName, Password = password };

        }

        #endregion

        #region Connection String

        public static string GetDefaultConnectionString()
        {
            return GetConnectionString(GetDefaultDatabaseConnection());
        }

        public static string GetConnectionString(string connection)
        {
            // An unknown name makes the indexer return null, so reading ConnectionString throws
            // NullReferenceException.
            return ConfigurationManager.ConnectionStrings[connection].ConnectionString;
        }

        #endregion

        #region Connection
        public static SqlConnection GetDefaultSqlConnection()
        {
            return new SqlConnection(GetDefaultConnectionString());
        }

        public static SqlConnection GetSqlConnection(string connection)
        {
            return new SqlConnection(GetConnectionString(connection));
        }
        #endregion
        #region AppSettings

        public static string GetAppSettingsKey(string key)
        {
            // Returns null when the key is not in appSettings.
            return ConfigurationManager.AppSettings[key];
        }

        private static string GetDefaultDatabaseConnection()
        {
            return GetAppSettingsKey(DEFAULT_DATABASE_KEY);
        }

        #endregion



        #region Parsing Helpers

        /// <summary>
        /// Returns capture group 1 of the first match, or an empty string when nothing matches; the
        /// trailing (?:.*) only consumes the rest of the text and does not change the group.
        /// </summary>
        private static string RegExMatchGroup(string sourceText, string patternText)
        {
            var m = Regex.Match(sourceText, patternText, RegexOptions.IgnoreCase);
            if (!m.Success)
                return "";

            return m.Groups[1].Value;
        }

        #endregion

    }
}
