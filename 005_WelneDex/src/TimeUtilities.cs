using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelneDex
{
    public static class TimeUtilities
    {
        public static string GetUTCFormatShort( DateTime date )
        {
            return date.ToString( "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture );
        }

        public static string GetUTCFormat( DateTime date )
        {
            return date.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture );
        }

        public static string GetUTCFormatMili( DateTime date )
        {
            return date.ToString( "yyyy-MM-ddTHH:mm:ss.ffffZ", CultureInfo.InvariantCulture );
        }

        [Conditional( "DEBUG" )]
        static void UtcSanityCheck( DateTime date )
        {
            
        }

        public static DateTime GetUTCDateTimeFromString( string utcDate )
        {
            string[ ] knownUtcFormats = new[ ] { "yyyy-MM-ddTHH:mm:ssZ", "yyyyMMddTHHmmssZ", "yyyy-MM-ddTHH:mm:ss.ffffZ" };
            try
            {
                // RoundtripKind keeps the trailing Z meaning UTC, so the result comes back with
                // Kind Utc and no local shift. Only the three listed patterns are accepted here.
                return DateTime.ParseExact( utcDate, knownUtcFormats, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind );
            }
            catch
            {
                // Any other text goes through culture-sensitive parsing and is then shifted to
                // UTC; input with no zone marker is treated as local time. A null or unparsable
                // string still throws from this call.
                return DateTime.Parse( utcDate ).ToUniversalTime();
            }

        }

        /// <summary>
        /// Retrieves a list of time zones that would be meaningful to an end user and which can be
        /// stored intelligently within a site.
        /// </summary>
        public static List< string > GetTimeZones( )
        {
            // Zones are sorted by whole offset hours only, so zones with half-hour offsets sort
            // alongside their whole-hour neighbours, and the order can change with daylight
            // saving.
            List< TimeZoneInfo > systemTimeZones = TimeZoneInfo.GetSystemTimeZones( ).OrderBy( si => si.GetUtcOffset( DateTime.Today ).Hours ).ToList( );

            // Build list of timezones
            List< string > tzList = new List< string >( );
            foreach ( TimeZoneInfo si in systemTimeZones )
            {
                // The label keeps only the text after the first ")" of the display name and
                // prefixes the current offset as a TimeSpan, for example "(UTC 09:00:00) Tokyo".
                // If no ")" exists, IndexOf gives -1 and the whole name is kept.
                string timeZoneString
                    = "(UTC " + si.GetUtcOffset( DateTime.Now ) + ") " +
                      si.DisplayName.Substring( si.DisplayName.IndexOf( ")" ) + 1 ).Trim( );

                tzList.Add( timeZoneString );
            }

            return tzList;
        }

        public static List< TimeZoneInfo > GetAllTimeZones( )
        {
            return TimeZoneInfo.GetSystemTimeZones( ).OrderBy( si => si.GetUtcOffset( DateTime.Today ).Hours ).ToList( );
        }

        /// <summary>
        /// Converts the given UTC time to the local time zone.
        /// </summary>
        public static DateTime GetLocalTimeFromUTC( DateTime sourceTime )
        {
            // The incoming Kind is overwritten with Utc, so a value that is really local time is
            // still treated as UTC.
            return TimeZoneInfo.ConvertTimeFromUtc( DateTime.SpecifyKind( sourceTime, DateTimeKind.Utc ), TimeZoneInfo.Local );
        }

        /// <summary>
        /// Take date time and apply its offset to given time
        /// </summary>
        /// <param name="initialTime">datetime to apply offset to</param>
        /// <param name="offsetInMinutes">The offset in minutes, e.g. "540"; an unparsable value counts as 0</param>
        /// <returns>
        /// DateTime with required offset 
        /// </returns>
        public static DateTime ConvertTimeByOffset( DateTime initialTime, string offsetInMinutes )
        {
            double mins = 0;
            // A failed parse leaves mins at 0, so bad text returns the time unchanged.
            double.TryParse( offsetInMinutes, out mins );
            return ConvertTimeByOffset( initialTime, mins );
        }

        public static DateTime ConvertTimeByOffset( DateTime initialTime, double offsetInMinutes )
        {
            return initialTime.AddMinutes( offsetInMinutes );
        }

        ///   <summary>
        ///   Gets the current time in a given TimeZone
        ///   </summary>
        ///   <param name="targetZoneID">
        ///   Name of the target time zone
        /// </param>
        public static DateTime GetAltTimezoneTime( string targetZoneID )
        {
            TimeZoneInfo tzInfo = GetTimezone( targetZoneID );

            // get a DateTime that has a current time in the specified time zone
            return TimeZoneInfo.ConvertTimeFromUtc( DateTime.UtcNow, tzInfo );
        }

        public static TimeZoneInfo GetLocalTimeZone( )
        {
            return TimeZoneInfo.Local;
        }

        public static int GetTimezoneDifference( DateTime sourceTime, string sourceZoneID, string targetZoneID )
        {
            DateTime convertedDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId( sourceTime, sourceZoneID, targetZoneID );
            TimeSpan difference = convertedDate - sourceTime;
            // The cast truncates toward zero, so fractional minutes are dropped.
            return ( int ) difference.TotalMinutes;
        }

        /// <summary>
        /// Get the current offset for a given date and timezone. The offset
        /// is affected by daylight savings time, so this date is need.
        /// </summary>
        public static double GetUTCOffsetForTimezone( DateTime utcDate, string zoneID )
        {
            var zone = GetTimezone( zoneID );
            return GetUTCOffsetForTimezone( utcDate, zone );
        }

        public static double GetUTCOffsetForTimezone( DateTime utcDate, TimeZoneInfo zone )
        {
            // The result is in hours, for example 5.5 for a +05:30 offset.
            return zone.GetUtcOffset( utcDate ).TotalHours;
        }

        /// <summary>
        ///   Retrieve a given time zone from the system based on a Windows Reg Key or Olson time zone identifier.
        /// </summary>
        /// <param name="timeZoneID">
        ///   Timezone Name
        /// </param>
        /// <returns>
        ///   The matching TimeZoneInfo, or UTC if none matches
        /// </returns>
        public static TimeZoneInfo GetTimezone( string timeZoneID )
        {
            // Fix the name
            var zoneName = _zoneRegex.Replace( timeZoneID, "" ).Trim( );

            // Find abbreviation
            var abbrev = _zoneRegex.Match( timeZoneID ).Value.Trim( );

            // Attempt simple match first -- checks name giced by Olson timezone (Windows 2008) or Registry key(WinXP)
            foreach ( TimeZoneInfo si in TimeZoneInfo.GetSystemTimeZones( ) )
            {
                // Ids are compared case-insensitively against the raw input, before any regex
                // trimming; only a miss goes on to the looser search.
                if ( si.Id.ToLower( ) == timeZoneID.ToLower( ) )
                    return si;
            }

            return GetTimezoneSearch( timeZoneID );
        }

        private static TimeZoneInfo GetTimezoneSearch( string fullZoneName )
        {
            // Fix the name
            var zoneName = _zoneRegex.Replace( fullZoneName, "" ).Trim( );

            // Added: find abbreviation
            var abbrev = _zoneRegex.Match( fullZoneName ).Value.Trim( );

            // Get all the time zones
            var timeZoneCollection = TimeZoneInfo.GetSystemTimeZones( );

            // Search for it a different way
            foreach ( TimeZoneInfo timeZoneItem in timeZoneCollection )
            {
                // Match by standard zone name (non-DST)
                if ( zoneName == timeZoneItem.StandardName || zoneName == timeZoneItem.DaylightName )
                    return timeZoneItem;
            }

            // Match by GMT offset (-GMT-07:00)}
            foreach ( TimeZoneInfo timeZoneItem in timeZoneCollection )
            {
                // Match using GMT offset instead
                if ( abbrev != "" && timeZoneItem.DisplayName.Contains( abbrev ) )
                    return timeZoneItem;
            }

            // "American" time zone formats (Central, Eastern, Pacific, Mountain)
            foreach ( TimeZoneInfo timeZoneItem in timeZoneCollection )
            {
                // Match by Abbreviated Text (EST) or GMT offset
                if ( ( zoneName.ToLower( ).Contains( timeZoneItem.StandardName.ToLower( ) ) ) ||
                     ( timeZoneItem.DaylightName != "" && zoneName.ToLower( ).Contains( timeZoneItem.DaylightName.ToLower( ) ) ) ||
                     ( timeZoneItem.DisplayName.ToLower( ).Contains( zoneName.ToLower( ) ) ) )
                {
                    // The first zone in system order that passes any of the three substring tests
                    // is returned, so a short or common word in zoneName can match an unrelated
                    // zone.
                    return timeZoneItem;
                }
            }
            // Any name that matches nothing falls back to UTC rather than throwing, so callers
            // cannot tell a miss from a real UTC zone.
            return TimeZoneInfo.Utc;
        }

        ///<summary>
        /// Given a number of seconds, this function returns a readable string
        /// Times above 35 hours are given as hours with one decimal place
        /// </summary>
        /// <returns>String representation of the number of seconds</returns>
        public static string GetTimeFromLongInt( long seconds )
        {

            int HourMultiplier = 3600;

            int MinMultiplier = 60;
            string rtStr = "";
            try
            {
                int iHours;
                //Converts to readable time from long value if its greater than 1 hour.  
                if ( seconds > 3590 )
                {
                    iHours = ( int ) ( seconds / HourMultiplier );
                }
                else
                {
                    iHours = 0;
                }

                // Above 35 whole hours the output switches from clock text to decimal hours, for
                // example 129600 seconds (36 hours) gives "36.0 hrs".
                if ( iHours > 35 )
                {
                    // Only the leftover seconds are turned into a fraction, which is added to the
                    // whole hours before rounding, so 36h59m50s gives "37.0 hrs".
                    seconds -= iHours * HourMultiplier;
                    decimal HoursWithFraction = ( decimal ) seconds / HourMultiplier;
                    rtStr = NumberFormat.FormatDecimalXDecPlaces( iHours + HoursWithFraction, 1, true ) + " hrs";
                }
                else
                {
                    // For example 3725 seconds gives 1 hour, 2 minutes and 5 seconds, shown as
                    // "01:02:05".
                    int iFromMins = ( int ) ( ( seconds - iHours * HourMultiplier ) / MinMultiplier );

                    int iFromSecs = ( int ) ( seconds - iHours * HourMultiplier - iFromMins * MinMultiplier );
                    rtStr = NumberFormat.FormatIntWithLeadingZeros( iHours, 2 ) + ":" +
                                   NumberFormat.FormatIntWithLeadingZeros( iFromMins, 2 ) + ":" +
                                   NumberFormat.FormatIntWithLeadingZeros( iFromSecs, 2 );
                }
            }
            catch
            {
            }
            return rtStr;
        }

        public static DateTime GetFirstDayOfThisWeek()
        {
            DateTime day = DateTime.Today;

            // Adding 7 before the modulo keeps the result in 0 to 6 when today's weekday comes
            // before the culture's first day. For example, with a Monday start and today Sunday,
            // (0 - 1 + 7) % 7 = 6.
            int daysSinceStart = ((int)day.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            return day.AddDays(-daysSinceStart);
        }

        public static DateTime GetLastDayOfThisWeek()
        {
            // The week always spans seven days, so the last day is six days after the first, with
            // a time of midnight.
            return GetFirstDayOfThisWeek().AddDays(6);
        }

        /// <summary>
        /// The square brackets form a character class that matches one of the letters G, M, T, U, C
        /// or |, not the words GMT or UTC. The greedy .* runs up to the last digit that comes
        /// before a ")".
        /// </summary>
        private static readonly Regex _zoneRegex = new Regex( @"\([GMT|UTC].*[0-9]+\)", RegexOptions.Compiled );
    }
}
