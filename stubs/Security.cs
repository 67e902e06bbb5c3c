// Stand-in for the product's encryption library, in the namespace that TaskRunner.cs imports:
// AES with a key derived from the password, and tenant keys kept encrypted under the stand-in's
// own application key.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Infiniti.Encryption
{
    public static class Security
    {
        private const string ApplicationKey = "ValviFen stand-in application key";

        /// <summary>
        /// The output is the random salt, the IV, then the cipher text.
        /// </summary>
        public static byte[] Encrypt(string text, string password)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = CreateAes(password, salt))
            using (var output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }

                return output.ToArray();
            }
        }

        public static string Decrypt(byte[] data, string password)
        {
            var salt = new byte[16];
            Array.Copy(data, salt, 16);
            using (var aes = CreateAes(password, salt))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, 16, iv, 0, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var start = 16 + iv.Length;
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, start, data.Length - start));
                }
            }
        }

        /// <summary>
        /// A tenant key is stored as base64 of the key encrypted under the application key.
        /// </summary>
        public static string AppDecrypt(string tenantKey)
        {
            return Decrypt(Convert.FromBase64String(tenantKey), ApplicationKey);
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            using (var derived = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                aes.Key = derived.GetBytes(32);
            }

            return aes;
        }
    }
}
