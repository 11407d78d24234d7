/*
 * Provides three string encryption schemes, all carrying ciphertext as Base64. The first is
 * Windows DPAPI protection in a caller-chosen scope with fixed entropy bytes. The second is
 * password-based symmetric encryption whose key and IV come from PBKDF2. The third is RSA
 * decryption with caller-supplied private key parameters. The DPAPI pair encodes text as UTF-16
 * and the other paths use UTF-8, so each decrypt must be paired with its matching encrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Garbedor.Infra.Agent;

internal class Encryption
{
    internal readonly static byte[] SALT = Encoding.Unicode.GetBytes("sdiojwevbadbewj");

    internal static string EncryptStringOnMachine(string input, DataProtectionScope dataProtectionScope)
    {
        // SALT is passed as DPAPI's optional entropy, so Unprotect must be given the same bytes
        // for the data to come back.
        var encryptedbytes = ProtectedData.Protect(Encoding.Unicode.GetBytes(input), SALT, dataProtectionScope);
        return Convert.ToBase64String(encryptedbytes);
    }

    internal static string DecryptStringOnMachine(string encryptedData, DataProtectionScope dataProtectionScope)
    {
        var resultbytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), SALT, dataProtectionScope);
        return Encoding.Unicode.GetString(resultbytes);
    }

    #region Encrypt with user password

    internal static string EncryptString(string input, string password)
    {
        var encryptor = CreateAlgorithm(password).CreateEncryptor();

        var message = Encoding.UTF8.GetBytes(input);

        using (var memoryStrm = new MemoryStream())
        {
            using (var cryptoStrm = new CryptoStream(memoryStrm, encryptor, CryptoStreamMode.Write))
            {
                cryptoStrm.Write(message, 0, message.Length);
                // Closing the CryptoStream flushes the final padded block into the memory stream;
                // reading memoryStrm before this would miss it.
                cryptoStrm.Close();

                return Convert.ToBase64String(memoryStrm.ToArray());
            }
        }
    }

    internal static string DecryptString(string encryptedString, string password)
    {
        var decryptor = CreateAlgorithm(password).CreateDecryptor();
        byte[] encriptedMesage = Convert.FromBase64String(encryptedString);

        using (var memoryStrm = new MemoryStream())
        {
            using (var cryptoStrm = new CryptoStream(memoryStrm, decryptor, CryptoStreamMode.Write))
            {
                cryptoStrm.Write(encriptedMesage, 0, encriptedMesage.Length);
                cryptoStrm.Close();
                byte[] msg = memoryStrm.ToArray();

                return Encoding.UTF8.GetString(msg);
            }
        }
    }

    #endregion

    #region Decrypt with private key

    internal static string RsaDecrypt(string base64, IRsaPrivateParameters data)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.ImportParameters(new RSAParameters
            {
                D = data.D,
                DP = data.DP,
                DQ = data.DQ,
                Exponent = data.Exponent,
                InverseQ = data.InverseQ,
                Modulus = data.Modulus,
                P = data.P,
                Q = data.Q
            });

            // The true argument selects OAEP padding, so the ciphertext must have been produced
            // with OAEP.
            var decryptedBytes = rsa.Decrypt(Convert.FromBase64String(base64), true);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }

    #endregion

    private static RijndaelManaged CreateAlgorithm(string password)
    {
        var algorithm = new RijndaelManaged();

        var salt = Encoding.ASCII.GetBytes("kasldjoirAMKASEOPIFAESzioejlk");
        var pdb = new Rfc2898DeriveBytes(password, salt);

        // Key and IV are drawn in sequence from one derivation. With the default 256-bit key and
        // 128-bit block, the first 32 bytes become the key and the next 16 the IV, so one password
        // always yields the same pair.
        algorithm.Key = pdb.GetBytes(algorithm.KeySize / 8);
        algorithm.IV = pdb.GetBytes(algorithm.BlockSize / 8);

        return algorithm;
    }
}
