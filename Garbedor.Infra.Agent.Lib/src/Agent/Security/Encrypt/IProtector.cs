/*
 * Abstracts protecting and unprotecting bytes, with optional entropy and a DataProtectionScope,
 * matching the shape of ProtectedData's methods.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Lib.Security.Encrypt
{
    public interface IProtector
    {
        byte[] Protect (byte[] userData, byte[] optionalEntropy, DataProtectionScope scope);
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope);
    }
}
