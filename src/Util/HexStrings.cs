/*
 * Converts byte arrays to lowercase hex strings, with or without a separator, and parses hex
 * strings back to bytes. The private constructor leaves only the static methods.
 */
using System;
using System.Linq;

namespace AlbeRix.Util
{
    /// <summary>
    /// http://stackoverflow.com/questions/311165/how-do-you-convert-byte-array-to-hexadecimal-string-and-vice-versa
    /// </summary>
    public class HexStrings
    {
        private static readonly char[] hexDigits = { 
                            '0', '1', '2', '3', '4', '5', '6', '7',
                            '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

        private HexStrings() { }

        public static string BytesToHexString(byte[] buffer)
        {
            var chars = new char[buffer.Length * 2];
            int j = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                // Writes the high nibble, then the low one, so 0xA7 gives 'a' then '7'.
                chars[j++] = hexDigits[(buffer[i] >> 4) & 15];
                chars[j++] = hexDigits[buffer[i] & 15];
            }

            return new string(chars);
        }

        public static string BytesToHexString(byte[] buffer, char seperator)
        {
            // n bytes need 2n digits and n-1 separators, so 3 bytes with ':' give 8 chars such as
            // 01:ab:ff. The zero case avoids a size of -1.
            var chars = new char[buffer.Length == 0 ? 0 : buffer.Length * 2 + (buffer.Length - 1)];
            int j = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                chars[j++] = hexDigits[(buffer[i] >> 4) & 15];
                chars[j++] = hexDigits[buffer[i] & 15];
                if (i < (buffer.Length - 1))
                    chars[j++] = seperator;
            }

            return new string(chars);
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            // Parses each pair of characters in base 16, in either case. An odd last character is
            // ignored, and a pair that is not hex throws FormatException.
            return Enumerable.Range(0, hex.Length / 2)
                             .Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16))
                             .ToArray();
        }
    }
}
