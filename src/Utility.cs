/*
 * Converts between bytes and base64url text, which uses the URL-safe alphabet without padding. It
 * also checks whether a string could be such text.
 */
using System;
using System.Linq;

namespace FidoManager
{
    public class Utility
    {
        public static byte[] FromBase64UrlString(string s)
        {
            if (null == s)
            {
                throw new ArgumentNullException();
            }
            string temp = s.Replace('-', '+').Replace('_', '/');
            // Pads to the next multiple of four: "YQ" becomes "YQ==" and decodes to one byte. A
            // length of 4n+1 cannot decode, and Convert throws FormatException.
            int padded_length = ((s.Length + 3) / 4) * 4;
            return Convert.FromBase64String(temp.PadRight(padded_length, '='));
        }

        public static string ToBase64UrlString(byte[] bytes)
        {
            if (null == bytes)
            {
                throw new ArgumentNullException();
            }
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static bool IsValidBase64UrlString(string s)
        {
            //valid base64url string doesn't have to be padded to a multiple of 4
            if (1 != s.Length % 4)
            {
                // Length 4n+1 is rejected because no byte count encodes to it. Otherwise every
                // character must be in the URL-safe alphabet, so an empty string counts as valid.
                // s must not be null.
                return (from c in s
                        where (!"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_".Contains<char>(c))
                        select c).Any() == false;
            }
            return false;
        }
    }
}
