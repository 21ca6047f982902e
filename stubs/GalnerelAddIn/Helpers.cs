// Stand-in for helpers of the main add-in's library: value parsing, exception text and cell
// number formats.
using System;
using System.Globalization;
using System.Linq;

namespace GalnerelAddIn.Libs
{
    public static class Utils
    {
        private static readonly string[] DateFormats = { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy" };

        /// <summary>A date as text in a usual form, or an Excel date serial number.</summary>
        public static bool TryParseAsDateTime(this string value, out DateTime dateTime)
        {
            if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return true;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial >= 1 && serial < 2958466)
            {
                dateTime = DateTime.FromOADate(Math.Floor(serial));
                return true;
            }
            return false;
        }

        public static bool TryDateFormat(this DateTime dateTime, string format, out string result)
        {
            try
            {
                result = dateTime.ToString(format, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                result = null;
                return false;
            }
        }

        /// <summary>A number written with either decimal separator, "99.5" or "99,5".</summary>
        public static bool TryConvertToDouble(string value, out double result)
        {
            result = 0;
            return value != null && double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>A number's text in invariant form ("99,50" gives "99.5"); other text as it is.</summary>
        public static string ToDoubleString(this string value)
        {
            return TryConvertToDouble(value, out double number) ? number.ToString("R", CultureInfo.InvariantCulture) : value;
        }

        /// <summary>Seconds since 1970-01-01 UTC to that moment's UTC date and time.</summary>
        public static bool TryConvertUnixTimeStampToDateTime(string value, out DateTime dateTime)
        {
            dateTime = default(DateTime);
            if (!TryConvertToDouble(value, out double seconds))
                return false;
            dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            return true;
        }
    }
}

namespace GalnerelAddIn.Helpers
{
    public static class ExceptionHelper
    {
        /// <summary>The messages of the exception and of every inner exception, one a line.</summary>
        public static string GetMessages(this Exception exception)
        {
            var messages = Enumerable.Empty<string>();
            for (var e = exception; e != null; e = e.InnerException)
                messages = messages.Append(e.Message);
            return string.Join(Environment.NewLine, messages);
        }
    }
}

namespace GalnerelAddIn.Sheets.Helpers
{
    /// <summary>Number formats in the notation of Range.NumberFormatLocal.</summary>
    public static class CellFormatHelper
    {
        public static string ToDefault() => "General";

        public static string ToAnyString() => "@";

        public static string ToMinimumNumeric(int decimalPlaces, CultureInfo culture) =>
            "0" + culture.NumberFormat.NumberDecimalSeparator + new string('0', decimalPlaces);

        public static string ToIntNumeric(CultureInfo culture) => "0";

        public static string ToPercent(int decimalPlaces, string decimalSeparator) =>
            "0" + decimalSeparator + new string('0', decimalPlaces) + "%";
    }
}
