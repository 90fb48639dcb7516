using System;
using System.Security.Cryptography;
using System.Text;

namespace ZallaFen.Encryption
{
    // Encodes short data (the trial start date) reversibly and deterministically: AES with a key
    // and IV derived in code, Base64 output. Decrypt throws for text that is not such data, "" included.
    public class SelteNix
    {
        private static readonly byte[] _key = Hash("ZallaFen.SelteNix.Key", 32);
        private static readonly byte[] _iv = Hash("ZallaFen.SelteNix.IV", 16);

        private static byte[] Hash(string seed, int length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] ar = new byte[length];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)), ar, length);
                return ar;
            }
        }

        public string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform enc = aes.CreateEncryptor(_key, _iv))
            {
                byte[] ar = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(enc.TransformFinalBlock(ar, 0, ar.Length));
            }
        }

        public string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                throw new CryptographicException("No encrypted data.");
            byte[] ar = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform dec = aes.CreateDecryptor(_key, _iv))
                return new UTF8Encoding(false, true).GetString(dec.TransformFinalBlock(ar, 0, ar.Length));
        }
    }
}
