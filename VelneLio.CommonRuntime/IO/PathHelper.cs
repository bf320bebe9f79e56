/*
 * Percent-encodes text for use in URLs. The public UrlEncode turns the string into UTF-8 bytes,
 * and UrlEncodeToBytes escapes every byte outside a small unreserved set as % plus two lowercase
 * hex digits. The result is then turned back into a string as ASCII. The UrlEncoding value picks
 * extra characters to leave unescaped, and the public entry always uses XAlphas.
 */
using System;
using System.IO;
using System.Text;

namespace VelneLio.CommonRuntime.IO
{
    public static class PathHelper
    {
        public static string UrlEncode(string text)
        {
            return UrlEncode(text, UrlEncoding.XAlphas, Encoding.UTF8);
        }

        private static string UrlEncode(string s, UrlEncoding urlEncoding, Encoding e)
        {
            if (s == null)
            {
                return null;
            }

            // Null is returned as null and an empty string as empty, without any encoding.
            if (s.Length <= 0)
            {
                return string.Empty;
            }

            var bytes = e.GetBytes(s);
            var encoded = UrlEncodeToBytes(bytes, 0, bytes.Length, urlEncoding);
            // Every output byte is below 0x80, because all higher bytes are escaped, so ASCII
            // decoding loses nothing.
            return Encoding.ASCII.GetString(encoded);
        }

        private static readonly char[] hexChars = "0123456789abcdef".ToCharArray();

        private static byte[] UrlEncodeToBytes(byte[] bytes, int offset, int count, UrlEncoding urlEncoding)
        {
            if (bytes == null)
            {
                return null;
            }

            var length = bytes.Length;
            if (length == 0)
            {
                return new byte[0];
            }

            if (offset < 0 || offset >= length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (count < 0 || count > length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            string unescapedChars;
            if (urlEncoding == UrlEncoding.XAlphas)
            {
                unescapedChars = "+";
            }
            else if (urlEncoding == UrlEncoding.XPAlphas)
            {
                unescapedChars = "+/";
            }
            else if (urlEncoding == UrlEncoding.DosFile)
            {
                unescapedChars = "+/:(){}[]$";
            }
            else
            {
                unescapedChars = string.Empty;
            }

            using (var memoryStream = new MemoryStream())
            {
                var end = offset + count;
                for (var i = offset; i < end; i++)
                {
                    var ch = (char) bytes[i];
                    // By default only digits, letters, '-', '.', '!' and '_' stay literal, and
                    // everything else is escaped, including space and every byte from 0x80 up.
                    var escape = ch == ' ' || (ch < '0' && ch != '-' && ch != '.' && ch != '!') ||
                                 (ch < 'A' && ch > '9') || (ch > 'Z' && ch < 'a' && ch != '_') || ch > 'z';
                    // The mode's exemption list overrides the escape rule, so with XAlphas a '+'
                    // stays literal, while Path and any other value exempt nothing.
                    if (escape && (unescapedChars.IndexOf(ch) >= 0))
                    {
                        escape = false;
                    }

                    if (escape)
                    {
                        memoryStream.WriteByte(0x25);
                        // %
                        var hexDigit = ch >> 4;
                        // The high nibble and then the low nibble index the table, so the UTF-8
                        // bytes of 'é', 0xC3 0xA9, are written as %c3%a9.
                        memoryStream.WriteByte((byte) hexChars[hexDigit]);
                        hexDigit = ch & 15;
                        memoryStream.WriteByte((byte) hexChars[hexDigit]);
                    }
                    else
                    {
                        memoryStream.WriteByte((byte) ch);
                    }
                }

                return memoryStream.ToArray();
            }
        }

        public enum UrlEncoding
        {
            XAlphas,
            XPAlphas,
            Path,
            DosFile
        }
    }
}
