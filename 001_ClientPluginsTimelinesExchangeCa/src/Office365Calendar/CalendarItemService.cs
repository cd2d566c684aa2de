using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public record StartEndTime(DateTime StartTime, DateTime EndTime);

    public static class CalendarItemService
    {
        /// <summary>The item's start and end, read in the time zone, in local time and clipped to [from, to]; null when the item lies outside.</summary>
        public static StartEndTime GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, timeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(item.End.DateTime, timeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
                return null;
            return new StartEndTime(start < from ? from : start, end > to ? to : end);
        }
    }
}
