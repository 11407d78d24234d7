/*
 * Read-only view of the RSA private key fields, named as in RSAParameters and implemented by
 * CredentialStoreData.
 */
namespace Garbedor.Infra.Agent.Lib.Security
{
    public interface IRsaPrivateParameters
    {
        byte[] D { get; }
        byte[] DP { get; }
        byte[] DQ { get; }
        byte[] Exponent { get; }
        byte[] InverseQ { get; }
        byte[] Modulus { get; }
        byte[] P { get; }
        byte[] Q { get; }
    }
}
