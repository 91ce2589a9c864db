/*
 * Runs DataAccess against a live database. It covers opening by default, by configured name and by
 * explicit parts; text and parameterized commands; scripts read from files; stored procedures
 * through an adapter; and parameters derived from a procedure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using LANSARA.Library.BizObjects;
using Xunit;

namespace SelvoLix.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with one another, so tests that
    /// share the database do not interleave.
    /// </summary>
    [Collection("Database")]
    public class DataAccessTests
    {
        [Fact]
        public void ConnectsByDefaultByNameAndByHand()
        {
            var info = Configuration.GetDefaultConnectionInfo();
            using (var byDefault = new DataAccess())
            using (var byName = new DataAccess("LANSARALink"))
            using (var byHand = new DataAccess(info.ServerName, info.DatabaseName, info.UserID, info.Password, false, 5))
            {
                Assert.Equal(1, byDefault.runQueryScalar<int>("select 1"));
                Assert.Equal(2, byName.runQueryScalar<int>("select 2"));
                Assert.Equal(3, byHand.runQueryScalar<int>("select 3"));
            }

            // Nothing is expected to accept a SQL Server connection on port 1 of the loopback
            // address, so construction itself fails, and the plain Exception carries the message
            // checked below.
            var refused = Assert.Throws<Exception>(() => new DataAccess("127.0.0.1,1", "LANSARALink", "sa", "x", false, 1));
            Assert.Equal("Invalid Sql Connection", refused.Message);
        }

        [Fact]
        public void RunsQueriesCommandsScalarsAndNonQueries()
        {
            using (var da = new DataAccess())
            {
                // The two-row insert returns 2, and the update after it matches both rows through
                // like 'DA%', so it also returns 2.
                Assert.Equal(2, da.runNonQuery("insert into Utility (UtilityId, Name, FormalName, TimeZone) values" +
                                               " ('DA01', 'One', 'One Power', 'UTC'), ('DA02', 'Two', 'Two Power', 'UTC')"));

                var cmd = new SqlCommand("update Utility set AccountCode = @Code where UtilityId like 'DA%'");
                cmd.Parameters.AddWithValue("@Code", "12");
                Assert.Equal(2, da.runNonQuery(cmd));

                var select = new SqlCommand("select Name from Utility where UtilityId = @UtilityId");
                select.Parameters.AddWithValue("@UtilityId", "DA02");
                Assert.Equal("Two", da.runSqlCommand(select).Rows[0]["Name"]);

                Assert.Equal(2, da.runQuery("select UtilityId, AccountCode from Utility where AccountCode = '12'").Rows.Count);
                Assert.Equal("One Power", da.runQueryScalar<string>("select FormalName from Utility where UtilityId = 'DA01'"));
            }
        }

        [Fact]
        public void UpdateFileRunsTheScriptOrReturnsFalse()
        {
            string good = Path.GetTempFileName(), bad = Path.GetTempFileName();
            File.WriteAllText(good, "CREATE TABLE UpdateCheck (Id int NOT NULL);\nINSERT INTO UpdateCheck (Id) VALUES (7);\n");
            File.WriteAllText(bad, "INSERT INTO NoSuchTable (Id) VALUES (1);\n");
            using (var da = new DataAccess())
            {
                // A script that runs returns true, and its table can then be read. A script that
                // fails returns false rather than throwing.
                Assert.True(da.runDatabaseUpdateFile(good));
                Assert.Equal(7, da.runQueryScalar<int>("select Id from UpdateCheck"));
                Assert.False(da.runDatabaseUpdateFile(bad));
            }
        }

        [Fact]
        public void AdapterLoadsAProcedureAndRethrowsWithoutRetries()
        {
            var consumerId = Guid.NewGuid();
            // A fresh ConsumerId means exactly one OutageCall row carries it, so the procedure's
            // count for that consumer and DA03 is expected to be 1.
            Database.Execute("insert into OutageCall (OutageCallId, UtilityId, ConsumerId, Account, CallDate, Restored)" +
                             " values (@Id, 'DA03', @ConsumerId, 'A1', @Now, 0)",
                "@Id", Guid.NewGuid(), "@ConsumerId", consumerId, "@Now", DateTime.Now);
            using (var da = new DataAccess())
            {
                var dt = da.DataAdapterLoadTable("CountInConsumerColumn",
                    new[] { new SqlParameter("@ConsumerId", consumerId), new SqlParameter("@UtilityId", "DA03") });
                Assert.Equal(1, dt.Rows[0][0]);

                // With the extra 0 argument, a missing procedure is expected to surface from the
                // call as a SqlException.
                Assert.ThrowsAny<SqlException>(() => da.DataAdapterLoadTable("NoSuchProcedure", new SqlParameter[0], 0));
            }
        }

        [Fact]
        public void DerivedCommandHasTheProcedureParametersMappedToColumns()
        {
            using (var da = new DataAccess())
            {
                // Each derived parameter maps to the column named like it without the '@', reads
                // the Current row version, and takes its type from the procedure.
                var cmd = da.CreateCommandDerivedFromSP("InsertEmailMessage");
                var subject = cmd.Parameters["@Subject"];
                Assert.Equal("Subject", subject.SourceColumn);
                Assert.Equal(SqlDbType.NVarChar, subject.SqlDbType);
                Assert.Equal(SqlDbType.UniqueIdentifier, cmd.Parameters["@EmailMsgId"].SqlDbType);
                Assert.Equal(DataRowVersion.Current, subject.SourceVersion);
                Assert.Equal(11, cmd.Parameters.Count);
            }
        }
    }
}
