/*
 * Holds a single DateTime and exposes the current culture's weekday and month names. The instance
 * keeps a value set at construction, and the static helpers read CultureInfo.CurrentCulture on
 * each call.
 */
using System;
using System.Globalization;

namespace SelvoLix
{
    public class DateTimeHelper
    {
        private DateTime _dateTime;

        public DateTimeHelper()
        {
            // default(DateTime) is DateTime.MinValue.
            _dateTime = default(DateTime);
        }

        public DateTimeHelper(DateTime Datetime)
        {
            _dateTime = Datetime;
        }

        public DateTimeHelper(string Datetime, string format, IFormatProvider provider)
        {
            // ParseExact throws FormatException when the text doesn't match the format exactly.
            _dateTime = DateTime.ParseExact(Datetime, format, provider);
        }

        public DateTime getDateTime()
        {
            return _dateTime;
        }

        public static string[] WeekdaysNames()
        {
            // Seven names, Sunday first, in the language of the calling thread's culture.
            return CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
        }

        public static string[] MonthsNames()
        {
            // The array has thirteen entries. For Gregorian calendars the last entry is an empty
            // string.
            return CultureInfo.CurrentCulture.DateTimeFormat.MonthNames;
        }
    }
}
