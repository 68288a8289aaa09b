/*
 * Converts between DateTime and two text forms: a timestamp with seconds and a colon-separated UTC
 * offset, and a display form without leading zeros in day, month and hour.
 */
using System;
using System.Globalization;

namespace PrireTia.WebClient
{
    public class MessageUtils
    {
        public static DateTime getDatetimeFromNormalizedString(string time)
        {
            // Only that exact shape parses; the offset is applied and the result comes back as
            // local time.
            return DateTime.ParseExact(time, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        public static string getDatetimeAsNormalizedString(DateTime time)
        {
            // zzz writes the local machine's offset whatever the value's Kind, so pass local
            // times; the result is 25 characters, ending like "+01:00".
            string time2 = time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            time2 = time2.Substring(0, 22) + ":" + time2.Substring(23);

            return time2;
        }

        public static string getDatetimeAsNormalizedString()
        {
            return getDatetimeAsNormalizedString(DateTime.Now);
        }

        public static long getNormalizedDatetimeAsLong(string dttm)
        {
            throw new Exception("Neimplementovane");
        }

        public static string getNormalizedDatetimeAsString(string dttm)
        {
            // Shows the parsed time converted to local time, formatted with the current culture.
            return DateTime.ParseExact(dttm,"yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture).ToString("d.M.yyyy H:mm:ss");
        }

        public static string getDatetimeAsString(DateTime time)
        {
            return time.ToString("d.M.yyyy H:mm:ss");
        }

        public static string getDatetimeAsString()
        {
            return getDatetimeAsString(DateTime.Now);
        }
    }
}
