/*
 * Hashes text with SHA-1 after encoding it as UTF-8, returning either the raw 20-byte digest or
 * its hex form.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlbeRix
{
    public static class Sha1Utils
    {
        public static string SHA1HashStringForUTF8String(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            var sha1 = System.Security.Cryptography.SHA1.Create();
            byte[] hashBytes = sha1.ComputeHash(bytes);
            return HexStringFromBytes(hashBytes);
        }
        
        public static byte[] SHA1HashBytesForUTF8String(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            var sha1 = System.Security.Cryptography.SHA1.Create();
            return sha1.ComputeHash(bytes);
        }

        
        public static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                // The x2 format writes each byte as two lowercase hex digits, so a SHA-1 digest
                // becomes a 40-character string.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
