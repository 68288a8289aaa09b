/*
 * Converts CHDU data between byte sequences and numbers, UTF-8 text and serialized objects. The
 * integer helpers share one shift loop in each direction: BytesToInt goes through BytesToLong and
 * IntToBytes through LongToBytes. GetObjectBytes and GetObject are a matching pair that pass
 * objects as UTF-8 text through StringSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrireTia.Tools;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Prevody bajtov pre komunikáciu s CHDU. Čísla sa prenášajú od najvyššieho bajtu (big-endian).
    /// </summary>
    public static class BConvert
    {
        /// <summary>
        /// Each byte shifts the running value up eight bits and fills its low byte, so {0x01, 0x02}
        /// gives 0x0102 = 258. An empty list gives 0, and with more than eight bytes the earliest
        /// bytes are shifted out.
        /// </summary>
        public static long BytesToLong(List<byte> bytes)
        {
            long value = 0;
            foreach (byte b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        public static IEnumerable<byte> LongToBytes(long value, int count)
        {
            byte[] bytes = new byte[count];
            // Fills the array from the last index backwards, taking the low byte each time, so 258
            // with count 3 gives {0x00, 0x01, 0x02}. A count that is too small drops the high
            // bytes. Because >>= keeps the sign, negative values are padded with 0xFF.
            for (int i = count - 1; i >= 0; --i)
            {
                bytes[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
            return bytes;
        }

        public static uint BytesToInt(byte[] bytes)
        {
            // The long result is cast to uint, so inputs of up to four bytes convert without loss.
            return (uint)BytesToLong(bytes.ToList());
        }

        public static byte[] IntToBytes(uint value, int count)
        {
            // The uint widens to a non-negative long, so any padding bytes are zero.
            return LongToBytes(value, count).ToArray();
        }

        public static string BytesToString(List<byte> bytes)
        {
            return BytesToString(bytes.ToArray());
        }

        public static string BytesToString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Empty data gives null, so a missing stamp or message is never read as a default object.
        /// </summary>
        public static object GetObject(List<byte> bytes, Type type)
        {
            if (bytes == null || bytes.Count == 0)
            {
                return null;
            }

            return StringSerializer.Deserialize(BytesToString(bytes), type);
        }

        public static byte[] GetObjectBytes(object o)
        {
            return Encoding.UTF8.GetBytes(StringSerializer.Serialize(o, true));
        }

        public static T ConvertToEnum<T>(string value, T defaultValue) where T : struct
        {
            T result;
            // Parsing ignores case and also accepts numeric text. Null, empty or unparsable text
            // yields defaultValue.
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Hex, Decimal and Binary write each byte followed by the separator; other modes give the
        /// bytes as UTF-8 text.
        /// </summary>
        public static string BytesToSaveOptionMode(byte[] bytes, string separator, EChduSaveOptionsMode mode)
        {
            StringBuilder sb = new StringBuilder();
            // The separator follows every byte, including the last: {0x0A, 0xFF} with " " gives
            // "0A FF " in Hex, "10 255 " in Decimal and "00001010 11111111 " in Binary. An empty
            // array gives "".
            foreach (byte b in bytes)
            {
                switch (mode)
                {
                    case EChduSaveOptionsMode.Hex:
                        sb.Append(b.ToString("X2"));
                        break;
                    case EChduSaveOptionsMode.Decimal:
                        sb.Append(b.ToString());
                        break;
                    case EChduSaveOptionsMode.Binary:
                        sb.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
                        break;
                    default:
                        // Any other mode returns on the first byte with the whole array decoded as
                        // text, so the separator is not used.
                        return BytesToString(bytes);
                }
                sb.Append(separator);
            }
            return sb.ToString();
        }
    }
}
