// Stand-in for the report engine's CrystalDecisions.Shared.ConnectionInfo: only the connection
// parts that Configuration.GetConnectionInfo fills in. No report engine is behind it.
namespace CrystalDecisions.Shared
{
    /// <summary>
    /// The server, database and login that a report connects with.
    /// </summary>
    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
    }
}
