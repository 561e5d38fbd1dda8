/*
 * Date parsing shared across the program: SKT strings in three day-first formats, added-at stamps
 * with an optional time, and days left until an SKT.
 */
using System.Globalization;

namespace SktTakip
{
    public static class Helpers
    {
        private static readonly string[] Formats = { "dd.MM.yyyy", "dd/MM/yyyy", "dd-MM-yyyy" };
        private static readonly string[] EklenmeFormats = { "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };

        public static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            foreach (var f in Formats)
            {
                // Exact, culture-invariant parsing: day and month must have two digits, and the
                // first matching format wins.
                if (DateTime.TryParseExact(text.Trim(), f, CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out var d))
                    return d;
            }
            return null;
        }

        public static DateTime ParseEklenme(string text)
        {
            // An unparseable stamp gives DateTime.MinValue instead of null, so it sorts before
            // every real stamp.
            if (string.IsNullOrWhiteSpace(text)) return DateTime.MinValue;
            foreach (var f in EklenmeFormats)
            {
                if (DateTime.TryParseExact(text.Trim(), f, CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out var d))
                    return d;
            }
            return DateTime.MinValue;
        }

        public static int? GunKaldi(string sktStr)
        {
            var d = ParseDate(sktStr);
            if (d == null) return null;
            // Time parts are dropped: yesterday gives -1, today gives 0, and an unparseable string
            // gives null.
            return (d.Value.Date - DateTime.Today).Days;
        }
    }
}
