/*
 * Represents a row of the Utility table and loads rows through the "LANSARALink" connection. The
 * id constructor runs one parameterized SELECT, getAllUtilityList calls the GetUtilityList
 * procedure and builds each item from a DataTableReader on the current row, and
 * GetAccountBillingCode reads one column for an id. Each query uses its own DataAccess and
 * disposes it once the rows sit in a DataTable, so the readers walk in-memory data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace SelvoLix
{
    /// <summary>
    /// A utility record read from the LANSARALink database.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Fields are set only by the constructors; the properties have no setters.
        /// </summary>
        private string _utilityID;
        private string _formalName;
        private string _name;
        private string _timeZone;

        public string Name
        {
            get { return _name; }
        }
        public string FormalName
        {
            get { return _formalName; }
        }
        public string UtilityID
        {
            get { return _utilityID; }
        }
        public string TimeZone
        {
            get { return _timeZone; }
        }

        public Utility()
        { }

        public Utility(string UtilityID)
        {
            string cmd = "SELECT UtilityId, Name, FormalName, TimeZone from Utility where UtilityID = @UtilityID";
            SqlCommand sCmd = new SqlCommand(cmd);
            // A null id is sent as DBNull; "UtilityID = NULL" matches no row under default
            // ANSI_NULLS settings, so all fields stay null.
            sCmd.Parameters.AddWithValue("@UtilityID", (object)UtilityID ?? DBNull.Value);
            DataAccess dac = new DataAccess("LANSARALink");
            DataTableReader dtr = dac.runSqlCommand(sCmd).CreateDataReader();
            // Disposing here is fine because runSqlCommand already copied the rows into a
            // DataTable that the reader walks.
            dac.Dispose();

            // When no row matches, every property stays null.
            if (dtr.Read())
            {
                _name = dtr.GetString(dtr.GetOrdinal("Name"));
                _formalName = dtr.GetString(dtr.GetOrdinal("FormalName"));
                _timeZone = dtr.GetString(dtr.GetOrdinal("TimeZone"));
                _utilityID = dtr.GetString(dtr.GetOrdinal("UtilityId"));
            }
        }

        /// <summary>
        /// Reads the reader's current row, so the caller must have called Read first.
        /// </summary>
        public Utility(DataTableReader dtr)
        {
            _name = dtr.GetString(dtr.GetOrdinal("Name"));
            _formalName = dtr.GetString(dtr.GetOrdinal("FormalName"));
            _timeZone = dtr.GetString(dtr.GetOrdinal("TimeZone"));
            _utilityID = dtr.GetString(dtr.GetOrdinal("UtilityId"));
        }

        public Utility(string utilityID, string formalName, string name, string timeZone)
        {
            _utilityID = utilityID;
            _formalName = formalName;
            _name = name;
            _timeZone = timeZone;
        }

        public static List<Utility> getAllUtilityList()
        {
            List<Utility> list = new List<Utility>();
            // CommandText is a stored procedure name.
            SqlCommand sCmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "GetUtilityList"
            };
            DataTable dTable;
            using (DataAccess dac = new DataAccess("LANSARALink"))
            {
                dTable = dac.runSqlCommand(sCmd);
            }
            DataTableReader dtr = dTable.CreateDataReader();
            while (dtr.Read())
            {
                list.Add(new Utility(dtr));
            }
            return list;
        }

        public static string GetAccountBillingCode(string utilityId)
        {
            string billingCode = string.Empty;
            string cmd = "SELECT AccountCode from Utility where UtilityID = @UtilityID";
            SqlCommand sCmd = new SqlCommand(cmd);
            sCmd.Parameters.AddWithValue("@UtilityID", (object)utilityId ?? DBNull.Value);
            DataTable dTable;
            using (DataAccess dac = new DataAccess("LANSARALink"))
            {
                dTable = dac.runSqlCommand(sCmd);
            }
            DataTableReader dtr = dTable.CreateDataReader();
            if (dtr.Read())
            {
                // Column 0 is AccountCode; with no matching row the empty string set above is
                // returned.
                billingCode = dtr.GetString(0);
            }
            return billingCode;
        }
    }
}
