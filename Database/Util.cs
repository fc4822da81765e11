using System;
using System.Globalization;
using System.Linq;
using CommonLibs;

namespace Database
{
    public static class Util
    {
        /// <summary>
        /// The OR terms that the search pages append to their LIKE lists for a date typed in one of the program's date
        /// patterns: the birthday or the record (schedule) time on that day. Throws FormatException when the text is no date.
        /// </summary>
        public static string GetDateSearchConditionStatement(string text)
        {
            var days = Enum.GetValues<DateFormatEnum>()
                .SelectMany(format => new[] { Utils.GetDateFormat(format), Utils.DateFormatStringFrom(format) })
                .Select(pattern => DateTime.TryParseExact(text, pattern, null, DateTimeStyles.None, out var day) ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null)
                .Where(day => day != null).Distinct().ToList();
            if (days.Count == 0)
            {
                throw new FormatException($"'{text}' is not a date.");
            }
            return string.Concat(days.Select(day => $" OR date(Birthday) = '{day}' OR date(RecordTime) = '{day}'"));
        }
    }
}
