/*
 * Percent-encodes strings for OAuth by walking their UTF-8 bytes rather than their characters.
 */
using System;
using System.Text;

namespace AuthenticationHelper
{
    public class OAuthBase
    {
        private const String unreservedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~";

        // OAuth percent-encoding: unreserved characters are kept, every other UTF-8 byte becomes %XX.
        public static String UrlEncode(String value)
        {
            StringBuilder result = new StringBuilder();

            foreach (Byte b in Encoding.UTF8.GetBytes(value))
            {
                // Bytes of 0x80 or more come from multi-byte characters and are always escaped, in
                // uppercase hex: é becomes %C3%A9 and a space becomes %20.
                if (b < 0x80 && unreservedChars.IndexOf((Char)b) >= 0)
                {
                    result.Append((Char)b);
                }
                else
                {
                    result.Append('%').Append(b.ToString("X2"));
                }
            }

            return result.ToString();
        }
    }
}
