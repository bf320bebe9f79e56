/*
 * Turns strings into Base64 DES ciphertext and back, using an 8-byte key held by CryptKey.
 * CryptKey falls back to a default key while none is set: the "cryptKey" app setting if present,
 * otherwise a built-in array. EncryptionHelper uses that key as both the DES key and the IV,
 * encrypting UTF-8 bytes and Base64-encoding the result. Null or empty strings pass through
 * unchanged in both directions. Input that does not look like Base64 is also returned as is when
 * decrypting.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VelneLio.CommonRuntime.Properties;

namespace VelneLio.CommonRuntime.Helper
{
    public sealed class CryptKey
    {
        /// <summary>
        /// Stays null until Key is set, and the setter only accepts 8-byte arrays.
        /// </summary>
        private byte[] _key;

        /// <summary>
        /// Evaluated on each access; a non-empty setting that is not 16 hex digits throws
        /// InvalidKey instead of falling back to the built-in bytes.
        /// </summary>
        private static byte[] _defaultCryptKey
        {
            get
            {
                // A "cryptKey" app setting (16 hex digits) replaces the built-in key.
                var configured = ConfigurationManager.AppSettings["cryptKey"];
                if (!String.IsNullOrEmpty(configured))
                    return Convert(configured) ?? throw new Exception(Resources.InvalidKey);

                return new byte[]
                {
                    1,
                    2,
                    3,
                    4,
                    5,
                    6,
                    7,
                    8
                };
            }
        }

        public static bool IsValid(byte[] key)
        {
            // DES needs exactly 8 key bytes.
            return key != null && key.Length == 8;
        }

        public bool IsValid()
        {
            return IsValid(_key);
        }

        public static bool IsValid(string raw)
        {
            string dummy;
            return IsValid(raw, out dummy);
        }

        /// <summary>
        /// Strips spaces, tabs, CR and LF, then needs exactly 16 hex digits; for example "01 23 45
        /// 67 89 AB CD EF" is valid. rawPrepared hands the stripped text to Convert.
        /// </summary>
        private static bool IsValid(string raw, out string rawPrepared)
        {
            if (String.IsNullOrEmpty(raw))
            {
                rawPrepared = string.Empty;
                return false;
            }

            raw = raw.Replace(" ", string.Empty);
            raw = raw.Replace("\t", string.Empty);
            raw = raw.Replace("\r", string.Empty);
            raw = raw.Replace("\n", string.Empty);

            rawPrepared = raw;

            return raw.Length == 16 && raw.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Returns null for invalid text; otherwise each pair of hex digits becomes one byte, so
        /// "0A" gives 10.
        /// </summary>
        public static byte[] Convert(string raw)
        {
            string rawPrepared;
            if (!IsValid(raw, out rawPrepared))
                return null;

            var ret = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                var rp = rawPrepared.Substring(i * 2, 2);
                ret[i] = System.Convert.ToByte(rp, 16);
            }

            return ret;
        }

        public byte[] Key
        {
            get
            {
                if (_key == null)
                    return _defaultCryptKey;

                if (_key.Length == 0)
                    return _defaultCryptKey;

                return _key;
            }
            set
            {
                if (!IsValid(value))
                {
                    throw new Exception(Resources.InvalidKey);
                }

                _key = value;
            }
        }
    }


    public static class EncryptionHelper
    {
        public static string EncryptString(CryptKey key, string source)
        {
            if (String.IsNullOrEmpty(source))
                return source;

            if (key == null)
                key = new CryptKey();

            using (var ms = new MemoryStream())
            using (var des = new DESCryptoServiceProvider
            {
                Key = key.Key,
                IV = key.Key
            })
            using (var encryptor = des.CreateEncryptor())
            using (var encStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                byte[] input = Encoding.UTF8.GetBytes(source);
                encStream.Write(input, 0, input.Length);
                // Writes the final padded block into ms; ms.ToArray would be missing it without
                // this call.
                encStream.FlushFinalBlock();
                return System.Convert.ToBase64String(ms.ToArray(), 0, (int)ms.Length);
            }
        }

        public static string DecryptString(CryptKey key, string source, bool returnSourceOnError = false)
        {
            if (String.IsNullOrEmpty(source))
                return source;

            // Text that is not Base64, such as a value that was never encrypted, is returned
            // unchanged instead of being decrypted.
            if (!IsBase64String(source))
                return source;

            try
            {
                if (key == null)
                    key = new CryptKey();

                byte[] input = System.Convert.FromBase64String(source);
                using (var ms = new MemoryStream(input, 0, input.Length))
                using (var des = new DESCryptoServiceProvider
                {
                    Key = key.Key,
                    IV = key.Key
                })
                using (var decryptor = des.CreateDecryptor())
                using (var encStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(encStream, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (CryptographicException) when (returnSourceOnError)
            {
                return source;
            }
            catch (FormatException) when (returnSourceOnError)
            {
                return source;
            }
        }

        /// <summary>
        /// Needs a length that is a multiple of 4, no whitespace, at most two trailing '=' and only
        /// Base64 alphabet characters before them. "QUJD" and "QUJ=" pass, but "Q=JD" fails because
        /// an inner '=' counts as invalid.
        /// </summary>
        private static bool IsBase64String(string value)
        {
            if (String.IsNullOrEmpty(value) || value.Length % 4 != 0 || value.Contains(" ") || value.Contains("\t") ||
                value.Contains("\r") || value.Contains("\n"))
                return false;

            int index = value.Length - 1;

            if (value[index] == '=')
                index--;
            if (value[index] == '=')
                index--;

            for (int i = 0; i <= index; i++)
            {
                if (IsInvalid(value[i]))
                    return false;
            }
            return true;
        }

        private static bool IsInvalid(char value)
        {
            if (value >= '0' && value <= '9')
                return false;
            if (value >= 'A' && value <= 'Z')
                return false;
            if (value >= 'a' && value <= 'z')
                return false;
            // True for any character outside A–Z, a–z, 0–9, '+' and '/'.
            return value != '+' && value != '/';
        }
    }
}
