// Stand-in for the date helpers of the maker's CSharp.Library, which can't be had here.
using System;

namespace CSharp.Library.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// The earliest date, as UTC, so that it serializes to JSON in every time zone.
        /// </summary>
        public static DateTime JsonMinValue(this DateTime value)
        {
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        /// <summary>
        /// The same instant to the millisecond, which is all a date sent as text keeps.
        /// </summary>
        public static bool AreTimesEqual(this DateTime value, DateTime other)
        {
            return value.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond
                   == other.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
