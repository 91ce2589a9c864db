/*
 * Keeps one open SqlConnection per instance and runs text queries, commands and stored procedures
 * on it, returning DataTables, scalars or row counts. Each constructor calls a public ConnectToDb
 * overload, which records the target in _connection and _isManual; the private ConnectToDb then
 * replaces any earlier connection with one from GetSqlConnection and opens it. The run and
 * DataAdapter methods attach their commands to that open connection, so they need a successful
 * connect first, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace SelvoLix
{
    public class DataAccess : IDisposable
    {
        //----------------------------------------------------------------
        #region -- Private Fields ---------
        //----------------------------------------------------------------
        private SqlConnection _sqlConnection;
        /// <summary>
        /// Holds a connection-strings entry name when _isManual is false and a complete connection
        /// string when it is true; null after a failed connect or clearDatabaseConnection.
        /// </summary>
        private string _connection;
        private bool _isManual;


        #endregion

        //----------------------------------------------------------------
        #region -- Constructors ---------
        //----------------------------------------------------------------

        /// <summary>
        /// Constructor
        /// </summary>
        public DataAccess()
        {
            // Null makes ConnectToDb use the default database named in app settings.
            ConnectToDb(null);

        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection"></param>
        public DataAccess(string connection)
        {

            ConnectToDb(connection);
        }


        ////////////////////////////////////////////////////
        //
        //  User can instance and provide connection string
        //
        ////////////////////////////////////////////////////
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="trustedConnection"></param>
        /// <param name="timeout"></param>
        public DataAccess(string server, string database, string user, string password, bool trustedConnection, int timeout)
        {
            // Builds the connection string from parts instead of reading configuration.
            ConnectToDb(server, database, user, password, trustedConnection, timeout);
        }


        #endregion

        //----------------------------------------------------------------
        #region -- Connection Methods -------------------------------
        //----------------------------------------------------------------

        /// <summary>
        /// ConnectToDb
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public bool ConnectToDb(string connection)
        {
            _isManual = false;
            // If the app setting is missing too, _connection is null and GetSqlConnection throws
            // "No Database Selected", which is not a SqlException and so reaches the caller
            // unwrapped.
            _connection = string.IsNullOrEmpty(connection) ? Configuration.GetAppSettingsKey(Configuration.DEFAULT_DATABASE_KEY) : connection;
            return ConnectToDb();
        }

        /// <summary>
        /// ConnectToDb
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="trustedConnection"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool ConnectToDb(string server, string database, string user, string password, bool trustedConnection, int timeout)
        {
            _isManual = true;
            // The builder quotes each value, so a semicolon in any argument stays part of it.
            _connection = new SqlConnectionStringBuilder { UserID = user, Password = password, DataSource = server,
                IntegratedSecurity = trustedConnection, InitialCatalog = database, ConnectTimeout = timeout }.ConnectionString;
            return ConnectToDb();
        }

        /// <summary>
        /// ConnectToDb
        /// </summary>
        /// <returns></returns>
        private bool ConnectToDb()
        {

            try
            {
                // The earlier connection is closed and disposed before a new one is made, so
                // reconnecting an instance never leaves two of its connections open.
                if (_sqlConnection != null)
                {
                    _sqlConnection.Close();
                    _sqlConnection.Dispose();
                }
                _sqlConnection = GetSqlConnection();
                // Open throws SqlException when the server can't be reached or the login fails;
                // that case is wrapped below.
                _sqlConnection.Open();
            }
            catch (SqlException ex)
            {
                // Clearing the target makes the Connection property throw "No Database Selected"
                // until ConnectToDb succeeds again.
                _connection = null;
                _sqlConnection.Dispose();
                throw new Exception("Invalid Sql Connection", ex);
            }
            // Success is the only path that returns; failure always surfaces as an exception,
            // never as false.
            return true;
        }

        /// <summary>
        /// GetSqlConnection
        /// </summary>
        /// <returns></returns>
        private SqlConnection GetSqlConnection()
        {
            if (string.IsNullOrEmpty(_connection))
            {
                throw new Exception("No Database Selected");
            }
            // A config name is resolved through Configuration.GetSqlConnection, while a raw string
            // is used as given; either way the connection comes back unopened.
            return !_isManual ? Configuration.GetSqlConnection(_connection) : new SqlConnection(_connection);
        }

        /// <summary>
        /// Each get creates a new, unopened SqlConnection to the same target, separate from the one
        /// the run methods use; the caller owns it.
        /// </summary>
        public SqlConnection Connection
        {
            get { return GetSqlConnection(); }
        }

        /// <summary>
        /// clearDatabaseConnection
        /// </summary>
        public void clearDatabaseConnection()
        {
            // Only forgets the target: the open connection stays open and the run methods keep
            // using it, while the Connection property starts throwing.
            _connection = null;
        }

        /// <summary>
        /// runDatabaseUpdateFile
        /// </summary>
        /// <param name="networkPath"></param>
        /// <returns></returns>
        public bool runDatabaseUpdateFile(string networkPath)
        {
            // The whole file goes to the server as one batch in a single ExecuteNonQuery. Errors
            // opening or reading the file throw; only failures while running the script return
            // false.
            System.IO.FileInfo file = new System.IO.FileInfo(networkPath);
            string script;
            using (System.IO.StreamReader reader = file.OpenText())
                script = reader.ReadToEnd();
            try
            {
                runNonQuery(script);
                return true;
            }
            catch
            {
                return false;
            }
        }
       

        #endregion

        //----------------------------------------------------------------
        #region -- Query Methods -----
        //----------------------------------------------------------------

        /// <summary>
        /// runQuery
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataTable runQuery(string query)
        {
            return runSqlCommand(new SqlCommand(query));
        }
      
        /// <summary>
        /// runSqlCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public DataTable runSqlCommand(SqlCommand command)
        {
            DataTable dtr = new DataTable();
            // Replaces any connection the command carried with this instance's open one.
            command.Connection = _sqlConnection;
            // Load copies every row before the reader is closed, so the connection is free for the
            // next command when this returns.
            using (SqlDataReader sqlReader = command.ExecuteReader())
                dtr.Load(sqlReader);

            return dtr;

        }

        /// <summary>
        /// runSqlCommandScalar
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="command"></param>
        /// <returns></returns>
        public T runSqlCommandScalar<T>(SqlCommand command)
        {
            command.Connection = _sqlConnection;
            // ExecuteScalar yields the first column of the first row, null when there are no rows
            // and DBNull for a NULL value; converting either to a value type such as int throws
            // InvalidCastException. Example: a COUNT(*) result of 5 read with runQueryScalar<long>
            // comes back as 5L.
            return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));

        }

        /// <summary>
        /// runQueryScalar
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query"></param>
        /// <returns></returns>
        public T runQueryScalar<T>(string query)
        {
            return runSqlCommandScalar<T>(new SqlCommand(query));
        }

        /// <summary>
        /// runNonQuery
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public int runNonQuery(SqlCommand command)
        {
            command.Connection = _sqlConnection;
            // Returns the number of rows affected, or -1 for statements that report no row count.
            return command.ExecuteNonQuery();
        }
        /// <summary>
        /// runNonQuery
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public int runNonQuery(string query)
        {
            // The temporary command is disposed afterwards; the instance's connection stays open.
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandText = query;
                return runNonQuery(cmd);
            }

        }

        #endregion
        
        #region -- DataAdapter Methods -------------
        //----------------------------------------------------------------
        //--  SQLDataAdapter Based Methods --
        //----------------------------------------------------------------

        /// <summary>
        /// DataAdapterLoadTable
        /// </summary>
        /// <param name="selectCmd"></param>
        /// <returns></returns>
        public DataTable DataAdapterLoadTable(string selectCmd)
        {
            SqlParameter[] parameters = { };
            return DataAdapterLoadTable(selectCmd, parameters);
        }

        /// <summary>
        /// DataAdapterLoadTable
        /// </summary>
        /// <param name="selectCmd"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataTable DataAdapterLoadTable(string selectCmd, SqlParameter[] parameters)
        {
            return DataAdapterLoadTable(selectCmd, parameters, 0);
        }

        /// <summary>
        /// DataAdapterLoadTable
        /// </summary>
        /// <param name="selectCmd"></param>
        /// <param name="parameters"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public DataTable DataAdapterLoadTable(string selectCmd, SqlParameter[] parameters, int retries)
        {
            SqlDataAdapter sqlAdapter = new SqlDataAdapter();


            if (string.IsNullOrEmpty(selectCmd))
                throw new Exception("selectCmd must not be null or empty");

            SqlCommand sqlCommand = new SqlCommand(selectCmd, _sqlConnection);
            // selectCmd is run as a stored procedure name, not as SQL text.
            sqlCommand.CommandType = CommandType.StoredProcedure;


            // A SqlParameter can belong to only one collection, so the same parameter objects
            // can't be added to another command while this one holds them.
            if (parameters.Length > 0)
                sqlCommand.Parameters.AddRange(parameters);

            sqlAdapter.SelectCommand = sqlCommand;

            DataTable dt = new DataTable();

            // attempts counts failures, and the fill gives up once it reaches retries. With
            // retries 3: fail, sleep, fail, sleep, fail and rethrow, so up to three tries and
            // about four minutes blocked. Retries of 0 or 1 both rethrow on the first failure.
            int attempts = 0;
            bool keepTrying = true;
            do
            {
                try
                {
                    sqlAdapter.Fill(dt);
                    keepTrying = false;
                }
                catch (Exception)
                {
                    attempts++;
                    if (attempts >= retries)
                        throw;
                    // Sleeps 120000 ms, two minutes, on the calling thread between tries.
                    Thread.Sleep(120000);
                }
            } while (keepTrying);
            return dt;
        }

        /// <summary>
        /// CreateCommandDerivedFromSP
        /// </summary>
        /// <param name="spName"></param>
        /// <returns></returns>
        public SqlCommand CreateCommandDerivedFromSP(string spName)
        {
            SqlCommand command = new SqlCommand(spName, _sqlConnection);
            command.CommandType = CommandType.StoredProcedure;
            // DeriveParameters asks the server for the procedure's parameters, including the
            // return value, so the connection must already be open.
            SqlCommandBuilder.DeriveParameters(command);
            foreach (SqlParameter parameter in command.Parameters)
            {
                parameter.SourceVersion = DataRowVersion.Current;
                // Drops the first character, the @, so "@CustomerId" maps to column "CustomerId"
                // using current row values; this lets the command serve as a data adapter update
                // or insert command.
                parameter.SourceColumn = parameter.ParameterName.Remove(0, 1);
            }
            return command;
        }
        
        #endregion
        
        #region IDisposable Members

         public void Dispose()
       {
           Dispose(true);
           // After this the finalizer is skipped, since the connection has already been closed.
           GC.SuppressFinalize(this);
       }

       /// <summary>
       /// Destructor
       /// </summary>
       ~DataAccess()
       {
           // Runs from the finalizer with disposing set to false, so the managed connection is
           // left to its own finalizer.
           Dispose(false);
       }

       /// <summary>
       /// Dispose
       /// </summary>
       /// <param name="disposing"></param>
       protected virtual void Dispose(bool disposing)
       {
           // Only closes the connection, and any error from Close is swallowed so Dispose never
           // throws; a second call does no harm because closing a closed connection does nothing.
           try
           {
               if (disposing && _sqlConnection != null)
                   _sqlConnection.Close();
           }
           catch
           {
           }
       }


       #endregion
    }
}
