/*
 * Converts between byte arrays and hex text.
 */
using System;
using System.Text;
using System.Windows;

namespace com.tornerio
{
    public class StringUtils
    {
        /// <summary>
        /// Writes each byte as two uppercase hex digits and a space, ending a line after every 16th
        /// byte and after the last; {0x01, 0xAB} gives "01 AB " then CRLF, and an empty array gives
        /// an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            for (var i = 0; i < data.Length; i++)
            {
                sb.AppendFormat("{0:X2} ", data[i]);

                if (i % 16 == 15 || i == data.Length - 1)
                    sb.Append("\r\n");
            }

            return sb.ToString();
        }
        /// <summary>
        /// Remove all whitespace from string.
        /// </summary>
        public static string RemoveWhiteSpace(string s)
        {
            // Null or empty input comes back as it is.
            if (String.IsNullOrEmpty(s))
                return s;

            StringBuilder noWhiteSpaceString = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (!Char.IsWhiteSpace(s[i]))
                    noWhiteSpaceString.Append(s[i]);
            }
            return noWhiteSpaceString.ToString();
        }

        /// <summary>
        /// Whitespace is stripped first, so "0A ff" and "0Aff" both give {0x0A, 0xFF}; an odd
        /// number of digits or any pair that isn't two hex digits returns null.
        /// </summary>
        public static byte[] HexStringToByteArray(string str)
        {
            var s = RemoveWhiteSpace(str);

            if (s.Length % 2 != 0)
                return null;

            byte[] results = new byte[s.Length / 2];
            for (int ctr = 0; ctr < s.Length; ctr += 2)
            {
                try
                {
                    results[ctr / 2] = byte.Parse(s.Substring(ctr, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return results;
        }
    }
}
