/*
 * Hashes files with MD5 into base64 text and combines such hashes by XOR.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Garbedor.Infra.Shared
{
  public class HashEngine
  {
    /// <summary>
    /// XORs the decoded hash into a new copy of total, byte by byte. The order of additions does
    /// not matter, adding the same hash twice cancels it, and both arrays must have the same
    /// length.
    /// </summary>
    public static byte[] AddHashToTotal(byte[] total, string hash)
    {
      var hashInBytes = Convert.FromBase64String(hash);
      if (total.Length != hashInBytes.Length)
        throw new InvalidOperationException(string.Format("Array lengths are not the same: {0}, {1}", total.Length, hashInBytes.Length));

      var result = new byte[total.Length];
      for (int ii = 0; ii < total.Length; ii++)
      {
        result[ii] = (byte)(total[ii] ^ hashInBytes[ii]);
      }

      return result;
    }

    public static string CalculateHashOfFile(string filePath)
    {
      // A missing file gives an empty string instead of throwing.
      if (!File.Exists(filePath))
        return "";

      using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
      {
        return Convert.ToBase64String(HashAlgorithm.Create("MD5").ComputeHash(stream));
      }
    }

    /// <summary>
    /// Returns a new array on each call, 16 bytes long like an MD5 digest, so callers never share
    /// or change one instance.
    /// </summary>
    public static byte[] EmptyHash
    {
      get { return new byte[16]; }
    }
  }
}
