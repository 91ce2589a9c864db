/*
 * Checks that the default connection and two named ones split into the same server, database, user
 * and password, and that an unknown connection name throws.
 */
using System;
using Xunit;

namespace SelvoLix.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ConnectionInfoSplitsTheConfiguredString()
        {
            foreach (var info in new[] { Configuration.GetDefaultConnectionInfo(), Configuration.GetConnectionInfo("LANSARALink"), Configuration.GetConnectionInfo("MixedCase") })
            {
                Assert.Equal("127.0.0.1,14330", info.ServerName);
                Assert.Equal("LANSARALink", info.DatabaseName);
                Assert.Equal("sa", info.UserID);
                Assert.Equal("standin", info.Password);
            }
        }

        [Fact]
        public void UnknownConnectionNameThrows()
        {
            // Any exception type passes the check.
            Assert.ThrowsAny<Exception>(() => Configuration.GetConnectionString("NoSuchConnection"));
        }
    }
}
