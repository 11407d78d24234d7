using System;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Garbedor.Infra.Agent.Lib.Security.Encrypt;

/// <summary>
/// Scope is ignored. The key comes from a local key file plus the board serial, so data decrypts
/// only on the same machine with the same key file.
/// </summary>
public class LinuxKeyWrapper : IProtector
{
    public byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var alg = CreateAlgorithm(optionalEntropy);
        //Encrypt the data.  
        ICryptoTransform encryptor = alg.CreateEncryptor();
        //Create a MemoryStream.  
        using (var msEncrypt = new MemoryStream())
        {
            // Create a CryptoStream using the MemoryStream   
            using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
            //Write the data to the stream  
            csEncrypt.Write(userData, 0, userData.Length);
            // Close flushes the final padded block. Reading the stream before it would lose the
            // tail, and ToArray still works on the closed MemoryStream.
            csEncrypt.Close();

            return msEncrypt.ToArray();
        }
    }

    public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var alg = CreateAlgorithm(optionalEntropy);
        //Create a decryptor  
        ICryptoTransform decryptor = alg.CreateDecryptor();
            
        using var msDecrypt = new MemoryStream();
        // Create the streams used for decryption.  
        using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write);
        //Write the encrypted bytes to the decrypting stream.  
        csDecrypt.Write(encryptedData, 0, encryptedData.Length);
        // Padding is checked and removed on Close, so a wrong key, entropy or corrupted input can
        // throw here.
        csDecrypt.Close();
            
        // Return the decrypted bytes from the memory stream.  
        return msDecrypt.ToArray();
    }

    // Create an instance of the Rijndael algorithm and derive its key and initialization vector 
    // (IV) from the encryption key and the entropy value.
    [SuppressMessage("Minor Code Smell", "S4426:Cryptographic keys should be robust")]
    private RijndaelManaged CreateAlgorithm(byte[] optionalEntropy)
    {
        var alg = new RijndaelManaged();
        // The entropy is the salt. It must be non-null and at least 8 bytes or the constructor
        // throws.
        var pdb = new Rfc2898DeriveBytes(GetEncryptionKey(), optionalEntropy);
        // With the default sizes this takes 32 key bytes and then 16 IV bytes from the same
        // stream. Swapping the order changes both and breaks existing ciphertext.
        alg.Key = pdb.GetBytes(alg.KeySize / 8);
        alg.IV = pdb.GetBytes(alg.BlockSize / 8);
        return alg;
    }
    /// <summary>
    /// Adding serial number to keep the encryption/decryption tied to the particular machine     
    /// </summary>
    private string GetEncryptionKey()
    {
        string keyToUse;
        var keyFileName = Path.Combine(GetFolder(), GetKeyFileName());

        // The key file is created on first use. Deleting it makes everything protected before
        // unrecoverable.
        if (!File.Exists(keyFileName))
        {
            keyToUse = GenerateKey();
            File.WriteAllText(keyFileName, keyToUse);
        }
        else
            keyToUse = File.ReadAllText(keyFileName);

        // The raw command output, including any trailing newline, is part of the key. Trimming or
        // reading it differently would change the key.
        return keyToUse + GetSerialNumber();
    }

    /// <summary>
    /// Gets the mainboard serial number 
    /// </summary>
    private string GetSerialNumber()
    {
        using (var process = Process.Start(new ProcessStartInfo
        {
            FileName = "/bin/bash",
            Arguments = "-c \"cat /sys/class/dmi/id/board_serial\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            RedirectStandardError = true
        }))
        {
            // If the serial cannot be read, stdout is empty and the key is the key-file text
            // alone.
            return process.StandardOutput.ReadToEnd();
        }
    }

    private string GetFolder()
    {
        var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".GarbedorInfraAgent");
        if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);

        return basePath;
    }

    private string GetKeyFileName()
    {
        return ".conf";
    }

    [SuppressMessage("Minor Bug", "S2245:Make sure that using this pseudorandom number generator is safe here.")]
    private string GenerateKey()
    {
        // 2048 random bytes become a 2732-character Base64 string, used as the derivation
        // password.
        var knownHash = new byte[2048];

        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(knownHash);

        return Convert.ToBase64String(knownHash);
    }
}
