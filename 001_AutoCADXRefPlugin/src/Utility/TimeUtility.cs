/*
 * Converts IANA-style zone ids such as "Area/City" into Windows TimeZoneInfo objects. These are
 * used to format either the current time or a GMT Standard Time wall-clock value as
 * "yyyy-MM-ddTHH-mm-ss" text.
 */
using System;
using System.Windows;

namespace ElviDor.Utility
{
    public static class TimeUtility
    {
        public static string getCurruntDateTime(string timeZoneId)
        {
            TimeZoneInfo timeZoneInfo = getTimeZoneToWindows(timeZoneId);
            DateTime dateTime = DateTime.UtcNow;
            DateTime convertedDateTime = TimeZoneInfo.ConvertTimeFromUtc(dateTime, timeZoneInfo);
            return convertedDateTime.ToString("yyyy-MM-ddTHH-mm-ss");
        }

        public static TimeZoneInfo getTimeZoneToWindows(string timeZoneId)
        {
            string timeZoneIdValue = timeZoneId;
            // A null timeZoneId throws here. An id without '/' is matched as it stands.
            string[] timeZoneIdSplit = timeZoneId.Split('/');
            TimeZoneInfo timeZoneInfo = null;
            if (timeZoneIdSplit.Length > 1)
            {
                // For example "America/New_York" becomes "New York", which is then looked for as a
                // substring of each system zone's DisplayName. The first match wins.
                timeZoneIdValue = timeZoneIdSplit[1].Replace('_', ' ');
            }

            foreach (TimeZoneInfo zoneInfo in TimeZoneInfo.GetSystemTimeZones())
            {
                if (zoneInfo.DisplayName.Contains(timeZoneIdValue))
                {
                    timeZoneInfo = zoneInfo;
                    break;
                }
            }

            // If no display name matched, "Europe/Lisbon" is mapped to GMT Standard Time. Any
            // other id falls back to the machine's local zone.
            if (timeZoneInfo == null)
            {
                if (timeZoneId == "Europe/Lisbon")
                {
                    timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
                }

                if (timeZoneInfo == null)
                {
                    timeZoneInfo = TimeZoneInfo.Local;
                }
            }

            return timeZoneInfo;
        }

        public static string convertDateTimeToUserTimeZone(DateTime objWETDateTime, string timeZoneId)
        {
            TimeZoneInfo timeZoneInfo = getTimeZoneToWindows(timeZoneId);

            TimeZoneInfo localOffice = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");

            // The input is read as a wall-clock time in GMT Standard Time, converted to UTC, and
            // then converted into the user's zone.
            DateTime convertedFromUTCTime = TimeZoneInfo.ConvertTimeFromUtc(TimeZoneInfo.ConvertTimeToUtc(objWETDateTime, localOffice), timeZoneInfo);
            return convertedFromUTCTime.ToString("yyyy-MM-ddTHH-mm-ss");
        }

    }
}
