/*
 * Encrypts and decrypts strings with AES, turning a text key into the AES key and IV through
 * Rfc2898DeriveBytes with a fixed salt. The derivation depends only on the key text, so Decrypt
 * rebuilds the same key and IV that Encrypt used. Both methods must therefore keep the same salt,
 * the same UTF-16 text encoding and the same order of derived bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.IO;

namespace PrireTia.CHDU
{
    public static class BFunctions
    {
        #region encryption

        public static string Encrypt(string value, string key)
        {
            byte[] inputBytes = Encoding.Unicode.GetBytes(value);
            using (var aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                // The first 32 derived bytes become the 256-bit key and the next 16 the IV;
                // swapping these two calls in only one method breaks decryption.
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);

                using(var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(inputBytes, 0, inputBytes.Length);
                        // Closing writes the final padded block before ToArray; a two-character
                        // value is 4 UTF-16 bytes, padded to 16, giving 24 Base64 characters.
                        cs.Close();
                    }
                    value = Convert.ToBase64String(ms.ToArray());
                }
            }
            return value;
        }

        public static string Decrypt(string value, string key)
        {
            // Base64 has no spaces, so each space is read back as the '+' that URL form decoding
            // turns into a space.
            value = value.Replace(" ", "+");
            byte[] inputBytes = Convert.FromBase64String(value);
            using (var aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(inputBytes, 0, inputBytes.Length);
                        // With a wrong key, the padding check made on close usually throws
                        // CryptographicException.
                        cs.Close();
                    }
                    value = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return value;
        }
        #endregion

    }
}
