/*
 * Turns strings into base64 ciphertext and back through a protector picked for the running
 * operating system, and decrypts RSA-encrypted base64 text with key parameters supplied by the
 * caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Garbedor.Infra.Agent.Lib.Security.Encrypt;

namespace Garbedor.Infra.Agent.Lib.Security;

/// <summary>
/// Encryption class to handle various encryption/decryption functions
/// </summary>
public class Encryption
{
    [SuppressMessage("Major Bug", "pattern:S2311")]
    private static IProtector GetProtector()
    {
        // A new protector is made on every call: DPAPI on Windows, the key-file wrapper on Linux,
        // and NotSupportedException on any other system.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new DpapiWrapper();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return new LinuxKeyWrapper();
        }

        throw new NotSupportedException();
    }

    public static string EncryptStringOnMachine(string input, DataProtectionScope dataProtectionScope, byte[] SALT)
    {
        // Text is encoded as UTF-16, two bytes per character, so "ab" becomes four bytes before
        // protection; decrypting needs the same salt and scope.
        return Convert.ToBase64String(GetProtector().Protect(Encoding.Unicode.GetBytes(input), SALT, dataProtectionScope));
    }

    public static string DecryptStringOnMachine(string encryptedData, DataProtectionScope dataProtectionScope, byte[] SALT)
    {
        byte[] decryptedData = GetProtector().Unprotect(Convert.FromBase64String(encryptedData), SALT, dataProtectionScope);
        return Encoding.Unicode.GetString(decryptedData);
    }

    public static string RsaDecrypt(string base64, IRsaPrivateParameters data)
    {
        using (var rsaDecryptor = new RSACryptoServiceProvider())
        {
            rsaDecryptor.ImportParameters(new RSAParameters() 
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

            // The true argument selects OAEP padding, and the plaintext is read as UTF-8, unlike
            // the UTF-16 used by the machine methods.
            byte[] decrypted = rsaDecryptor.Decrypt(Convert.FromBase64String(base64), true);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
