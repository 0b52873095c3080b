/*
 * SHA-256 in lowercase hex, of raw bytes or of a text as it would be saved in an encoding, with or
 * without that encoding's preamble (BOM).
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Brironix.VisualStudio.Core.Util
{
    public static class Hashing
    {
        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes ?? new byte[0]);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string Sha256Hex(string text, Encoding encoding, bool withPreamble)
        {
            var body = encoding.GetBytes(text ?? string.Empty);
            if (!withPreamble) return Sha256Hex(body);
            var preamble = encoding.GetPreamble();
            var all = new byte[preamble.Length + body.Length];
            Buffer.BlockCopy(preamble, 0, all, 0, preamble.Length);
            Buffer.BlockCopy(body, 0, all, preamble.Length, body.Length);
            return Sha256Hex(all);
        }
    }
}
