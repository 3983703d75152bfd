using System;
using System.Globalization;
using Crestron.SimplSharp.Net.Https;

namespace Zenvatix.Oblavo.OctopusEnergy.Common
{
    /// <summary>
    /// API dates (ISO 8601, read and written in UTC) and the calendar tests behind the meters' totals.
    /// </summary>
    public static class OctoCommon
    {
        /// <summary>
        /// A missing date leaves the window open: the earliest date for a start, the latest otherwise.
        /// </summary>
        public static DateTime ApiStringToDateTime(string date, bool isStart = false)
        {
            if (string.IsNullOrEmpty(date))
            {
                return isStart ? DateTime.MinValue : DateTime.MaxValue;
            }
            return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public static string DateTimeToApiString(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static bool IsBetweenDates(DateTime date, DateTime from, DateTime to)
        {
            return date >= from && date <= to;
        }

        public static bool IsSameDay(DateTime period, DateTime date)
        {
            return period.Date == date.Date;
        }

        /// <summary>
        /// Weeks start on Monday.
        /// </summary>
        public static bool IsSameWeek(DateTime period, DateTime date)
        {
            return WeekStart(period) == WeekStart(date);
        }

        public static bool IsSameMonth(DateTime period, DateTime date)
        {
            return period.Year == date.Year && period.Month == date.Month;
        }

        private static DateTime WeekStart(DateTime date)
        {
            return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }
    }

    public delegate void OctopusLogDelegate(string logKey, string function, string format, params object[] args);

    public delegate HttpsClientResponse OctopusSendDelegate(string url);
}
