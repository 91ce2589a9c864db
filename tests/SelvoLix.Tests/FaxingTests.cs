using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LANSARA.Library.BizObjects;
using Xunit;

namespace SelvoLix.Tests
{
    [Collection("Database")]
    public class FaxingTests
    {
        private static Faxing NewFax(string filePath, List<string> faxList)
        {
            return new Faxing
            {
                UtilityId = "FX01",
                FilePath = filePath,
                FaxList = faxList,
                RecipientName = "Smith, J",
                RecipientCompany = "Acme, Inc",
                Subject = "Outage report",
                SenderName = "Ops",
                SenderEmail = "ops@fx01.example"
            };
        }

        private static DataRow[] Faxes()
        {
            return Database.Query("select * from EmailMessage where Sender = 'ops@fx01.example'").Rows.Cast<DataRow>().ToArray();
        }

        [Fact]
        public void QueuesTheFaxWithTheCopiedFileAttached()
        {
            Database.Execute("insert into Utility (UtilityId, Name, FormalName, TimeZone, AccountCode) values ('FX01', 'Fax', 'Fax Power', 'UTC', '77')");
            var pdf = Path.GetTempFileName();
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");

            Assert.True(NewFax(pdf, new List<string> { " 555-1234 ", "", "555-9876" }).sendFaxing());

            var fax = Faxes().Single();
            var attachment = (string)fax["Attachment"];
            try
            {
                Assert.Equal("fax@faxmaker.com", fax["Recipient"]);
                Assert.Equal("Fax to  555-1234 ;555-9876", fax["Subject"]);
                Assert.Equal(new[]
                {
                    "::Smith; J,Acme; Inc,,,,555-123477",
                    "::Smith; J,Acme; Inc,,,,555-987677",
                    "::c=none,high,subject=Outage report,from=Ops,b=77,a=" + attachment
                }, ((string)fax["Body"]).Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.StartsWith("ReportSend_", attachment);
                Assert.Equal("%PDF-1.4\n%%EOF\n", File.ReadAllText(attachment));
            }
            finally
            {
                File.Delete(attachment);
            }

            Assert.False(NewFax(pdf + ".missing", new List<string> { "555-1234" }).sendFaxing());
            Assert.False(NewFax(pdf, new List<string>()).sendFaxing());
            Assert.Single(Faxes());
        }
    }
}
