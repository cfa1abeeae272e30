/*
 * Encrypt and Decrypt are inverses when given the same key and IV, which the caller owns and
 * passes on every call. The IV must be 16 bytes and the key 16, 24 or 32 bytes, or the call
 * throws. Decrypt also throws on input that isn't Base64 or doesn't unpad under that key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FenleZa.Core.crypto
{
    /// <summary>
    /// AES (CBC, PKCS7) over UTF-8 text; the cipher text is carried as Base64.
    /// </summary>
    public static class Security
    {
        public static string Encrypt(string text, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.EncryptCbc(plain, iv));
            }
        }

        public static string Decrypt(string text, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), iv));
            }
        }
    }
}
