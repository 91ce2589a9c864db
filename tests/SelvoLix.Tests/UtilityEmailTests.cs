/*
 * Exercises the Utility and Email business objects against a shared test database. It reads a
 * utility row back by id and through the full list, and looks up its billing code, with an empty
 * string for unknown ids. It checks that VerifyEmail joins every problem into one message, and
 * that SendEmail writes a single queued EmailMessage row only when verification passes. The
 * Database collection stops xUnit from running these tests in parallel with others in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANSARA.Library.BizObjects;
using Xunit;

namespace SelvoLix.Tests
{
    [Collection("Database")]
    public class UtilityEmailTests
    {
        [Fact]
        public void ReadsUtilitiesAndTheirBillingCode()
        {
            // Seeds the row that both the constructor lookup and the billing-code lookup below
            // read.
            Database.Execute("insert into Utility (UtilityId, Name, FormalName, TimeZone, AccountCode)" +
                             " values ('UT01', 'River', 'River Electric', 'America/Chicago', '4471')");

            var river = new Utility("UT01");
            Assert.Equal("UT01", river.UtilityID);
            Assert.Equal("River", river.Name);
            Assert.Equal("River Electric", river.FormalName);
            Assert.Equal("America/Chicago", river.TimeZone);

            Assert.Contains(Utility.getAllUtilityList(), u => u.UtilityID == "UT01" && u.FormalName == "River Electric");
            Assert.Equal("4471", Utility.GetAccountBillingCode("UT01"));
            // An id with no matching row gives an empty string rather than null or an exception.
            Assert.Equal("", Utility.GetAccountBillingCode("NONE"));
        }

        [Fact]
        public void VerifyEmailNamesEveryProblem()
        {
            // A bare Email fails all three checks, and the messages are joined with " and " in
            // recipient, subject, body order.
            Assert.Equal("No Recipients listed and No subject given and No Body given", new Email().VerifyEmail());
            var invalid = new Email { RecipientList = new List<string> { "crew@utility.org", "not an address" }, Subject = "S" };
            // One malformed address fails the whole recipient check; a subject is set, so only the
            // body message follows it.
            Assert.Equal("Not all Recipients E-Mails are valid E-Mails Addresses and No Body given", invalid.VerifyEmail());
            Assert.Equal("", new Email { RecipientList = new List<string> { "crew@utility.org" }, Subject = "S", Body = "B" }.VerifyEmail());
        }

        [Fact]
        public void SendEmailQueuesOneRowOrNothing()
        {
            var email = new Email
            {
                RecipientList = new List<string> { "a@queue.org", "b@queue.org" },
                CopiedList = new List<string> { "c@queue.org", "d@queue.org" },
                Subject = "Queued mail",
                Body = "Body text"
            };
            Assert.True(email.SendEmail());

            var row = Database.Query("select * from EmailMessage where Subject = 'Queued mail'").Rows.Cast<System.Data.DataRow>().Single();
            // Both address lists are stored in one row, joined with semicolons in list order, not
            // as one row per address.
            Assert.Equal("a@queue.org;b@queue.org", row["Recipient"]);
            Assert.Equal("c@queue.org;d@queue.org", row["Copied"]);
            // No sender is set on the Email, so SendEmail supplies it itself.
            Assert.Equal("mailbox@outage-notify.example", row["Sender"]);
            Assert.Equal("Body text", row["Body"]);
            Assert.Equal("Queued", row["Status"]);

            // With no body, verification fails, so SendEmail returns false and the count below
            // shows no row was written.
            Assert.False(new Email { RecipientList = new List<string> { "a@queue.org" }, Subject = "Refused mail" }.SendEmail());
            Assert.Equal(0, Database.Query("select * from EmailMessage where Subject = 'Refused mail'").Rows.Count);
        }
    }
}
