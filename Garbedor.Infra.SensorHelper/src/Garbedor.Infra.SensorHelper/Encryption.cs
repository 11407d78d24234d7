/*
 * Encrypts UTF-8 text with AES and returns it as Base64, and reverses the process. Both methods
 * derive the key and IV from the password on each call, so decryption works only with the same
 * password used for encryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Garbedor.Infra.SensorHelper
{
    /// <summary>
    /// Encrypts a text with a password (the agent's Encryption.EncryptString/DecryptString of the old generation).
    /// </summary>
    public static class Encryption
    {
        public static string EncryptString(string input, string password)
        {
            using (var algorithm = CreateAlgorithm(password))
            using (var memoryStrm = new MemoryStream())
            {
                // The CryptoStream is disposed before the buffer is read, which flushes the final
                // padded block; reading inside this block would miss that block.
                using (var cryptoStrm = new CryptoStream(memoryStrm, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var message = Encoding.UTF8.GetBytes(input);
                    cryptoStrm.Write(message, 0, message.Length);
                }

                return Convert.ToBase64String(memoryStrm.ToArray());
            }
        }

        public static string DecryptString(string encryptedString, string password)
        {
            using (var algorithm = CreateAlgorithm(password))
            using (var memoryStrm = new MemoryStream())
            {
                using (var cryptoStrm = new CryptoStream(memoryStrm, algorithm.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    // Input that is not valid Base64 throws FormatException here.
                    var encryptedMessage = Convert.FromBase64String(encryptedString);
                    cryptoStrm.Write(encryptedMessage, 0, encryptedMessage.Length);
                }

                // Padding is removed when the CryptoStream is disposed, so errors from a wrong
                // password or damaged data surface at that point.
                return Encoding.UTF8.GetString(memoryStrm.ToArray());
            }
        }

        /// <summary>
        /// Uses PBKDF2 with SHA-1 and 1000 iterations. The key takes the first KeySize/8 bytes of
        /// the derived stream and the IV the next BlockSize/8 bytes, which is 32 and 16 bytes with
        /// the default AES key size.
        /// </summary>
        private static Aes CreateAlgorithm(string password)
        {
            var algorithm = Aes.Create();

            var salt = Encoding.ASCII.GetBytes("kasldjoirAMKASEOPIFAESzioejlk");
            using (var pdb = new Rfc2898DeriveBytes(password, salt, 1000, HashAlgorithmName.SHA1))
            {
                algorithm.Key = pdb.GetBytes(algorithm.KeySize / 8);
                algorithm.IV = pdb.GetBytes(algorithm.BlockSize / 8);
            }

            return algorithm;
        }
    }
}
