/*
 * Exposes the components of an RSA private key as byte arrays, named like the fields of
 * RSAParameters.
 */
namespace Garbedor.Infra.Agent
{
    internal interface IRsaPrivateParameters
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
