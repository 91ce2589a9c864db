using System;
using LANSARA.Library.BizObjects;
using Xunit;
using InterfaceType = SelvoLix.DatabaseHelper.InterfaceType;

namespace SelvoLix.Tests
{
    [Collection("Database")]
    public class DatabaseHelperTests
    {
        private static Guid AddOutageCall(string utilityId, Guid consumerId, bool restored = false, Guid? repairGroupId = null)
        {
            var id = Guid.NewGuid();
            Database.Execute("insert into OutageCall (OutageCallId, UtilityId, ConsumerId, Account, CallDate, Restored, RepairGroupId)" +
                             " values (@Id, @UtilityId, @ConsumerId, 'A1', @CallDate, @Restored, @RepairGroupId)",
                "@Id", id, "@UtilityId", utilityId, "@ConsumerId", consumerId, "@CallDate", new DateTime(2024, 3, 5, 14, 7, 9),
                "@Restored", restored, "@RepairGroupId", repairGroupId ?? Guid.Empty);
            return id;
        }

        [Fact]
        public void InterfaceSettingsMatchEnabledRowsOfTheTypeAndVersion()
        {
            Database.Execute("insert into InterfaceSetting (UtilityId, InterfaceType, InterfaceVersion, Setting, Expression, Enabled) values" +
                             " ('DH01', 'OMS', '2', 'Export', 'ftp://oms', 1), ('DH01', 'OMS', '2', 'Import', 'off', 0)," +
                             " ('DH01', 'AMI', '5', 'Ping', 'meter', 1)");

            Assert.True(DatabaseHelper.GetInterfaceSettingExists("DH01", "Export"));
            Assert.False(DatabaseHelper.GetInterfaceSettingExists("DH01", "Import"));
            Assert.False(DatabaseHelper.GetInterfaceSettingExists("DH01", "Ping"));
            Assert.True(DatabaseHelper.GetInterfaceSettingExists("DH01", "Ping", InterfaceType.AMI));
            Assert.Equal("ftp://oms", DatabaseHelper.GetInterfaceSettingExpression("DH01", "Export"));
            Assert.Equal("", DatabaseHelper.GetInterfaceSettingExpression("DH01", "Import"));

            Assert.True(DatabaseHelper.GetInterfaceSettingExists("DH01", "Export", InterfaceType.OMS, "2"));
            Assert.False(DatabaseHelper.GetInterfaceSettingExists("DH01", "Export", InterfaceType.OMS, "3"));
            Assert.Equal("meter", DatabaseHelper.GetInterfaceSettingExpression("DH01", "Ping", InterfaceType.AMI, "5"));
            Assert.Equal("", DatabaseHelper.GetInterfaceSettingExpression("DH01", "Ping", InterfaceType.OMS, "5"));
        }

        [Fact]
        public void ReadsSettingsCodesAndTypedValues()
        {
            Database.Execute("insert into UtilitySettings (UtilityID, [Type], Setting, [Value]) values ('DH02', 'OutageCall', 'DefaultProblemCodeFromIVR', 'NOPWR')");
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code, Expression) values ('DH02', 'Outage Call', 'CREW', 'a@b.example||Go')");
            var consumerId = Guid.NewGuid();
            var callId = AddOutageCall("DH02", consumerId);

            Assert.Equal("NOPWR", DatabaseHelper.GetDefaultProblemCodeSettingValue("DH02"));
            Assert.Equal("", DatabaseHelper.GetDefaultProblemCodeSettingValue("NONE"));
            Assert.Equal("a@b.example||Go", DatabaseHelper.GetCodeTableExpression("DH02", "Outage Call", "CREW"));
            Assert.Equal("", DatabaseHelper.GetCodeTableExpression("DH02", "Outage Call", "NONE"));

            var where = " from OutageCall where OutageCallId = '" + callId + "'";
            Assert.Equal("A1", DatabaseHelper.GetDataStringValue("select Account" + where));
            Assert.Equal("1", DatabaseHelper.GetDataStringValue("select count(*)" + where));
            Assert.Equal(consumerId.ToString(), DatabaseHelper.GetDataStringValue("select ConsumerId" + where));
            Assert.Equal("2024-03-05T14:07:09", DatabaseHelper.GetDataStringValue("select CallDate" + where));
            Assert.Equal("", DatabaseHelper.GetDataStringValue("select RepairGroupId" + where));
        }

        [Fact]
        public void InOfficeLinkIgnoresCase()
        {
            Database.Execute("insert into Utility (UtilityId, Name, FormalName, TimeZone, DispatchInstructions) values" +
                             " ('DH03', 'L', 'L', 'UTC', 'Office: link'), ('DH04', 'I', 'I', 'UTC', 'inOffice'), ('DH05', 'F', 'F', 'UTC', 'Field crew')");

            Assert.True(DatabaseHelper.GetInOfficeLink("DH03"));
            Assert.True(DatabaseHelper.GetInOfficeLink("DH04"));
            Assert.False(DatabaseHelper.GetInOfficeLink("DH05"));
            Assert.False(DatabaseHelper.GetInOfficeLink("NONE"));
        }

        [Fact]
        public void CountsOpenCallsAndGroups()
        {
            var consumerId = Guid.NewGuid();
            Assert.True(DatabaseHelper.IsfirstInConsumerColumn(consumerId, "DH06"));
            AddOutageCall("DH06", consumerId, restored: true);
            var open = AddOutageCall("DH06", consumerId);
            Assert.False(DatabaseHelper.IsfirstInConsumerColumn(consumerId, "DH06"));

            Assert.True(DatabaseHelper.IsTheFirstCall("DH06"));
            Assert.False(DatabaseHelper.IsOutageCallGrouped("DH06", open));

            var grouped = AddOutageCall("DH06", Guid.NewGuid(), repairGroupId: Guid.NewGuid());
            Assert.False(DatabaseHelper.IsTheFirstCall("DH06"));
            Assert.True(DatabaseHelper.IsOutageCallGrouped("DH06", grouped));
        }

        [Fact]
        public void ExcludeCodesAndNonOutageTypesSkipSending()
        {
            Database.Execute("insert into CodeTable (UtilityId, CodeType, Code) values ('DH07', 'RESTORALINFO', 'ExcludeNewOutage')," +
                             " ('DH07', 'RESTORALINFO', 'ExcludeRepeatCall'), ('DH07', 'RESTORALINFO', 'ExcludeOutageonRestored')");

            Assert.True(DatabaseHelper.ExceptionDoNotSend("DH07", "NEW"));
            Assert.True(DatabaseHelper.ExceptionDoNotSend("DH07", "Repeat Call on UnRestored Outage"));
            Assert.True(DatabaseHelper.ExceptionDoNotSend("DH07", "RSTD"));
            Assert.False(DatabaseHelper.ExceptionDoNotSend("DH08", "NEW"));
            Assert.False(DatabaseHelper.ExceptionDoNotSend("DH08", "RPT"));
            Assert.True(DatabaseHelper.ExceptionDoNotSend("DH08", "DISC"));
            Assert.True(DatabaseHelper.ExceptionDoNotSend("DH08", "Power Reported On"));
        }
    }
}
