/*
 * Checks that XMLConverter round-trips a simple object through XML, returns a new default instance
 * when given null, and turns a DataTable into an XmlDocument with one element per row.
 */
using System.Data;
using Xunit;

namespace SelvoLix.Tests
{
    public class XMLConverterTests
    {
        public class Sample
        {
            public string Name { get; set; } = "default";
            public int Count { get; set; }
        }

        [Fact]
        public void ToXmlThenFromXmlGivesTheObjectBack()
        {
            // The name holds characters XML must escape, so getting it back unchanged shows they
            // were escaped and restored.
            string xml = XMLConverter.ToXml(new Sample { Name = "Outage <1> & more", Count = 42 }, typeof(Sample));

            var back = XMLConverter.FromXml<Sample>(xml);

            Assert.Equal("Outage <1> & more", back.Name);
            Assert.Equal(42, back.Count);
        }

        [Fact]
        public void FromXmlOfNullGivesANewDefaultInstance()
        {
            // Null input yields a constructed instance with its property initialisers applied, not
            // null.
            var sample = XMLConverter.FromXml<Sample>(null);

            Assert.Equal("default", sample.Name);
            Assert.Equal(0, sample.Count);
        }

        [Fact]
        public void GetXmlNamesAnUnnamedTableAndHoldsItsRows()
        {
            var table = new DataTable();
            table.Columns.Add("Code", typeof(string));
            table.Rows.Add("A1");
            table.Rows.Add("B2");

            var doc = XMLConverter.GetXml(table);

            // GetXml gives the unnamed table the name Table1 on the table object itself, and each
            // row element takes that name.
            Assert.Equal("Table1", table.TableName);
            // local-name() matches the row elements whatever namespace the document puts on them.
            var rows = doc.DocumentElement.SelectNodes("*[local-name()='Table1']");
            Assert.Equal(2, rows.Count);
            Assert.Equal("A1", rows[0].FirstChild.InnerText);
            Assert.Equal("B2", rows[1].FirstChild.InnerText);
        }
    }
}
