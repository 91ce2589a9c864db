using System;
using System.Globalization;
using Xunit;

namespace SelvoLix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LabelBoolListUsesEachLabelAsLabelAndValueUnselected()
        {
            var list = LabelBool.getLabelBoolList(new[] { "Open", "Closed" });

            Assert.Equal(new[] { "Open", "Closed" }, list.ConvertAll(l => l.Label));
            Assert.Equal(new[] { "Open", "Closed" }, list.ConvertAll(l => l.Value));
            Assert.All(list, l => Assert.False(l.Selected));
        }

        [Fact]
        public void DateTimeHelperParsesWithTheFormatAndRejectsOtherText()
        {
            var helper = new DateTimeHelper("2024-02-29 13:45", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 0), helper.getDateTime());

            Assert.Throws<FormatException>(() => new DateTimeHelper("29/02/2024 13:45", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void DayAndMonthNamesFollowTheCurrentCulture()
        {
            Assert.Equal(7, DateTimeHelper.WeekdaysNames().Length);
            Assert.Equal(CultureInfo.CurrentCulture.DateTimeFormat.DayNames, DateTimeHelper.WeekdaysNames());
            Assert.Equal(13, DateTimeHelper.MonthsNames().Length);
            Assert.Equal(CultureInfo.CurrentCulture.DateTimeFormat.MonthNames, DateTimeHelper.MonthsNames());
        }
    }
}
