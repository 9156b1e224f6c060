// Stand-in for the maker's GalraNo.Core.Cryptography library, which no registry serves. Written
// from the callers in src/: AES-256-CBC with a PBKDF2 key and an HMAC-SHA256 tag, so a wrong
// password or a damaged cipher text throws.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalraNo.Core.Cryptography
{
    public static class NGEncrypt
    {
        /// <summary>
        /// The stand-in's own shared password; audit senders and this tool use the same one.
        /// </summary>
        public static string sNG_PASSWORD_KEY = "GalraNo stand-in audit password";

        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int TagSize = 32;

        public static string EncryptAES(string plainText, string password)
        {
            return Convert.ToBase64String(EncryptAES(Encoding.UTF8.GetBytes(plainText), password));
        }

        public static string DecryptAES(string cipherText, string password)
        {
            return Encoding.UTF8.GetString(DecryptAES(Convert.FromBase64String(cipherText), password));
        }

        /// <summary>
        /// Output: salt, IV, cipher text, then the tag over all that precedes it.
        /// </summary>
        public static byte[] EncryptAES(byte[] plain, string password)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = Aes.Create())
            {
                DeriveKeys(password, salt, out var key, out var macKey);
                aes.Key = key;
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                var body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                {
                    return body.Concat(hmac.ComputeHash(body)).ToArray();
                }
            }
        }

        public static byte[] DecryptAES(byte[] cipher, string password)
        {
            if (cipher == null || cipher.Length < SaltSize + IvSize + TagSize + 16)
            {
                throw new CryptographicException("The cipher text is too short.");
            }

            var salt = cipher.Take(SaltSize).ToArray();
            DeriveKeys(password, salt, out var key, out var macKey);
            int bodyLength = cipher.Length - TagSize;
            using (var hmac = new HMACSHA256(macKey))
            {
                var tag = hmac.ComputeHash(cipher, 0, bodyLength);
                if (!tag.SequenceEqual(cipher.Skip(bodyLength)))
                {
                    throw new CryptographicException("The cipher text is damaged or the password is wrong.");
                }
            }

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = cipher.Skip(SaltSize).Take(IvSize).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    int start = SaltSize + IvSize;
                    return decryptor.TransformFinalBlock(cipher, start, bodyLength - start);
                }
            }
        }

        private static void DeriveKeys(string password, byte[] salt, out byte[] key, out byte[] macKey)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                key = pbkdf2.GetBytes(32);
                macKey = pbkdf2.GetBytes(32);
            }
        }
    }
}
