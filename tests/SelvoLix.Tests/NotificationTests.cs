using System;
using System.Data;
using System.Linq;
using LANSARA.Library.BizObjects;
using Xunit;

namespace SelvoLix.Tests
{
    [Collection("Database")]
    public class NotificationTests
    {
        /// <summary>
        /// A host utility with one open outage call, its consumer, one code and an open schedule.
        /// </summary>
        private static Guid Arrange(string utilityId, string codeType, string code, string expression, string reportName)
        {
            var consumerId = Guid.NewGuid();
            var callId = Guid.NewGuid();
            Database.Execute("insert into Utility (UtilityId, Name, FormalName, TimeZone, EnteredByUtilityId, DispatchInstructions)" +
                             " values (@UtilityId, @UtilityId, @FormalName, 'America/Chicago', '0001', 'Office: Link')",
                "@UtilityId", utilityId, "@FormalName", utilityId + " Electric");
            Database.Execute("insert into Consumer (ConsumerId, UtilityId, Account, ServiceArea, Location) values (@Id, @UtilityId, 'A-100', 'North', 'L-7')",
                "@Id", consumerId, "@UtilityId", utilityId);
            Database.Execute("insert into OutageCall (OutageCallId, UtilityId, ConsumerId, Account, CallDate, Restored) values (@Id, @UtilityId, @ConsumerId, 'A-100', @Now, 0)",
                "@Id", callId, "@UtilityId", utilityId, "@ConsumerId", consumerId, "@Now", DateTime.Now);
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code, Expression) values (@UtilityId, @CodeType, @Code, @Expression)",
                "@UtilityId", utilityId, "@CodeType", codeType, "@Code", code, "@Expression", expression);
            Database.Execute("insert into CallSchedule (UtilityId, ReportName, Status, Active, OnWeekdays, OnWeekends, Automatic, StartTime, EndTime)" +
                             " values (@UtilityId, @ReportName, 'Dispatched', 1, 1, 1, 1, '00:00', '00:00')",
                "@UtilityId", utilityId, "@ReportName", reportName);
            return callId;
        }

        private static DataRow[] Rows(string table, string utilityId)
        {
            return Database.Query("select * from " + table + " where UtilityId = @UtilityId", "@UtilityId", utilityId).Rows.Cast<DataRow>().ToArray();
        }

        private static DataRow Mail(string subject, string recipient)
        {
            return Database.Query("select * from EmailMessage where Subject = @Subject and Recipient = @Recipient",
                "@Subject", subject, "@Recipient", recipient).Rows.Cast<DataRow>().SingleOrDefault();
        }

        /// <summary>
        /// The call is grouped into the utility's one dispatched group, with the consumer's location
        /// assigned, and the utility's instructions are marked.
        /// </summary>
        private static DataRow AssertDispatched(string utilityId, Guid callId)
        {
            var group = Rows("RepairGroup", utilityId).Single();
            Assert.Equal(1, group["GroupNumber"]);
            Assert.Equal("Dispatched", group["Status"]);
            Assert.Equal("Auto Inital", group["DispatchUserName"]);
            Assert.Equal("01", group["SiteId"]);
            Assert.Equal(group["RepairGroupId"], Rows("OutageCall", utilityId).Single(c => (Guid)c["OutageCallId"] == callId)["RepairGroupId"]);
            var location = Rows("AssignedLocation", utilityId).Single();
            Assert.Equal("L-7", location["Location"]);
            Assert.Equal(group["RepairGroupId"], location["RepairGroupId"]);
            Assert.Equal("Office:Auto Inital", Rows("Utility", utilityId).Single()["DispatchInstructions"]);
            return group;
        }

        [Fact]
        public void CrewEmailQueuesTheMailAndDispatchesTheCall()
        {
            var call = Arrange("NT01", "Outage Call", "CREW", "crew@nt01.org;lead@nt01.org|boss@nt01.org|Feeder 7 is out", "LinemanDispatch");

            DatabaseHelper.SendCrewNotificationEmail(call, "NT01");

            var mail = Mail("New Outage Call LANSARA", "crew@nt01.org;lead@nt01.org");
            Assert.Equal("boss@nt01.org", mail["Copied"]);
            Assert.Equal("NT01 Electric: Feeder 7 is out", mail["Body"]);
            var group = AssertDispatched("NT01", call);
            var note = Rows("Note", "NT01").Single();
            Assert.Equal(group["RepairGroupId"], note["OutageID"]);
            Assert.Equal(note["NoteLogId"], group["DispatchNoteLogId"]);
            Assert.Equal("North", note["ServiceArea"]);
            var utility = Rows("Utility", "NT01").Single();
            Assert.Equal("Auto Inital", utility["LastChangeUserName"]);
            Assert.Equal("Auto-Initial made", utility["LastChangeComment"]);
        }

        [Fact]
        public void CrewCallQueuesTheCallAndDispatches()
        {
            var call = Arrange("NT02", "RESTORALINFO", "CREWCALL", "555-0100; 555-0101", "Lineman Autodial");

            Assert.True(DatabaseHelper.SendCrewNotificationCall(call, "NT02"));

            var queued = Rows("CallQueue", "NT02").Single();
            Assert.Equal("Crew", queued["CallType"]);
            Assert.Equal("555-0100;555-0101", queued["PhoneNumbers"]);
            Assert.Equal(DBNull.Value, queued["OutageCallId"]);
            Assert.Equal("Queued", queued["Status"]);
            Assert.Contains("Auto Inital Call was sent", (string)Rows("Note", "NT02").Single()["Note"]);
            AssertDispatched("NT02", call);
        }

        [Fact]
        public void DispatcherCallQueuesTheCallForTheOutageAndDispatches()
        {
            var call = Arrange("NT03", "RESTORALINFO", "DISPATCHERAUTOCALL", "555-0200", "Dispatcher Autodial");

            Assert.True(DatabaseHelper.SendDispatcherNotificationCall(call, "NT03"));

            var queued = Rows("CallQueue", "NT03").Single();
            Assert.Equal("Dispatcher", queued["CallType"]);
            Assert.Equal(call, queued["OutageCallId"]);
            Assert.Contains("Auto Inital Dispatcher Call was sent", (string)Rows("Note", "NT03").Single()["Note"]);
            AssertDispatched("NT03", call);
        }

        [Fact]
        public void KeyAccountAndUrgentEmailsQueueTheBody()
        {
            Arrange("NT04", "Outage Call", "KEY ACCOUNT", "key@nt04.org|copy@nt04.org|", "None");
            Arrange("NT05", "Outage Call", "URGENT", "urgent@nt05.org||", "None");
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code) values ('NT04', 'Outage Call', 'KEYACCTOMS'), ('NT05', 'Outage Call', 'URGENTACCTOMS')");
            var cs = Configuration.GetDefaultConnectionString();

            DatabaseHelper.SendKeyAccountEmail(cs, "NT04", "Mill", "K-1", "No power", "555-0300");
            DatabaseHelper.SendUrgentEmail(cs, "NT05", null, "U-1", "Oxygen", null);

            var nl = Environment.NewLine;
            var key = Mail("OMS Outage Call for Key Account", "key@nt04.org");
            Assert.Equal("copy@nt04.org", key["Copied"]);
            Assert.Equal("Key Account: K-1" + nl + " Name: Mill" + nl + " Callback #: 555-0300" + nl + "  Comments: No power" + nl, key["Body"]);
            var urgent = Mail("LANSARA Outage Call for Urgent Account", "urgent@nt05.org");
            Assert.Equal("Urgent Account: U-1" + nl + " Name: " + nl + " Callback #: " + nl + " Comments: Oxygen" + nl, urgent["Body"]);
        }

        [Fact]
        public void MissingCodesOrRecipientsSendNothing()
        {
            var call = Arrange("NT06", "Outage Call", "CREW", "|boss@nt06.org|Feeder 9 is out", "LinemanDispatch");
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code, Expression) values ('NT06', 'Outage Call', 'KEYACCTOMS', 'key@nt06.org||')");

            DatabaseHelper.SendCrewNotificationEmail(call, "NT06");
            Assert.False(DatabaseHelper.SendCrewNotificationCall(call, "NT06"));
            Assert.False(DatabaseHelper.SendDispatcherNotificationCall(call, "NT06"));
            DatabaseHelper.SendKeyAccountEmail(Configuration.GetDefaultConnectionString(), "NT06", "Mill", "K-1", "", "");

            Assert.Equal(0, Database.Query("select * from EmailMessage where Copied = 'boss@nt06.org' or Recipient = 'key@nt06.org'").Rows.Count);
            Assert.Empty(Rows("RepairGroup", "NT06"));
            Assert.Empty(Rows("CallQueue", "NT06"));
            Assert.Empty(Rows("Note", "NT06"));
        }

        [Fact]
        public void ClosedScheduleSendsNothing()
        {
            var call = Arrange("NT07", "RESTORALINFO", "CREWCALL", "555-0700", "Lineman Autodial");
            var local = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById("America/Chicago"));
            var weekend = local.DayOfWeek == DayOfWeek.Saturday || local.DayOfWeek == DayOfWeek.Sunday;
            var closings = new[]
            {
                "StartTime = '" + local.AddHours(1).ToString("HH:mm") + "', EndTime = '" + local.AddHours(2).ToString("HH:mm") + "'",
                weekend ? "OnWeekends = 0" : "OnWeekdays = 0",
                "Automatic = 0",
            };

            foreach (var closing in closings)
            {
                Database.Execute("update CallSchedule set Active = 1, OnWeekdays = 1, OnWeekends = 1, Automatic = 1, StartTime = '00:00', EndTime = '00:00', "
                                 + closing + " where UtilityId = 'NT07'");
                Assert.False(DatabaseHelper.SendCrewNotificationCall(call, "NT07"), closing);
            }
            Assert.Empty(Rows("CallQueue", "NT07"));
        }

        [Fact]
        public void OnlyTheInitialCallNotifies()
        {
            var call = Arrange("NT08", "RESTORALINFO", "DISPATCHERAUTOCALL", "555-0800", "Dispatcher Autodial");
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code, Expression) values ('NT08', 'RESTORALINFO', 'CREWCALL', '555-0801')");
            Database.Execute("insert into OutageCall (OutageCallId, UtilityId, ConsumerId, Account, CallDate, Restored) values (@Id, 'NT08', @Id, 'A-101', @Earlier, 0)",
                "@Id", Guid.NewGuid(), "@Earlier", DateTime.Now.AddMinutes(-5));

            Assert.False(DatabaseHelper.SendDispatcherNotificationCall(call, "NT08"));
            Assert.False(DatabaseHelper.SendCrewNotificationCall(call, "NT08"));
            Assert.Empty(Rows("CallQueue", "NT08"));
        }

        [Fact]
        public void GroupedCallGetsNoSecondGroup()
        {
            var call = Arrange("NT09", "RESTORALINFO", "CREWCALL", "555-0900", "Lineman Autodial");
            Database.Execute("update OutageCall set RepairGroupId = @Group where OutageCallId = @Id", "@Group", Guid.NewGuid(), "@Id", call);

            Assert.True(DatabaseHelper.SendCrewNotificationCall(call, "NT09"));

            Assert.Single(Rows("CallQueue", "NT09"));
            Assert.Empty(Rows("RepairGroup", "NT09"));
            Assert.Equal("Office:Auto Inital", Rows("Utility", "NT09").Single()["DispatchInstructions"]);
        }
    }
}
