/*
 * Passes each call straight to Windows DPAPI through ProtectedData, so unprotecting needs the same
 * entropy and, under LocalMachine scope, the same machine.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Garbedor.Infra.Agent.Lib.Security.Encrypt
{
    public class DpapiWrapper : IProtector
    {
        public byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return ProtectedData.Protect(userData, optionalEntropy, scope);
        }

        [SuppressMessage("Major Bug", "pattern:S3329")]
        public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return ProtectedData.Unprotect(encryptedData, optionalEntropy, scope);
        }
    }
}
