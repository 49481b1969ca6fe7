/*
 * Turns a string into a lowercase hex MD5 digest, and checks whether a string has that shape;
 * Discord keys its stored join requests with the digest.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DiscordRPCANELib.Crypto
{
    class Hash
    {
        /// <summary>
        /// Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two hex digits, giving
        /// 32 characters.
        /// </summary>
        public static string MD5(string data)
        {
            using MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(data);
            bs = x.ComputeHash(bs);
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach (byte b in bs)
            {
                s.Append(b.ToString("x2").ToLower());
            }
            return s.ToString();
        }

        /// <summary>
        /// Null or empty gives false; otherwise exactly 32 hex digits of either case must form the
        /// whole string.
        /// </summary>
        public static bool IsMD5(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            return Regex.IsMatch(input, "^[0-9a-fA-F]{32}$", RegexOptions.Compiled);
        }
    }
}
