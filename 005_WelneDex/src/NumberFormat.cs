using System;
using System.Globalization;

namespace WelneDex
{
    public static class NumberFormat
    {
        public static string FormatDecimalXDecPlaces(decimal value, int places, bool fixedPlaces)
        {
            decimal rounded = Math.Round(value, places, MidpointRounding.AwayFromZero);
            string format = "0." + new string(fixedPlaces ? '0' : '#', places);
            return rounded.ToString(places > 0 ? format : "0", CultureInfo.InvariantCulture);
        }

        public static string FormatIntWithLeadingZeros(int value, int width)
        {
            return value.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
        }
    }
}
