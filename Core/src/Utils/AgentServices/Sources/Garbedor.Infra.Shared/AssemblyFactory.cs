/*
 * Loads, stores and checks plugin assemblies in one folder. Each assembly is a pair of a file name
 * without ".dll" (Item1) and the expected base64 MD5 text from HashEngine (Item2). Loading throws
 * for any file whose computed hash differs from the expected one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garbedor.Infra.Shared.Messaging;
using System.Reflection;

namespace Garbedor.Infra.Shared
{
  public class AssemblyFactory
  {
    public enum ExistEnum { DoesNotExist, ExistsWithOtherHash, ExistsWithSameHash }

    public static Assembly LoadAssemblyAndDependencies(string assemblyFolder, List<Tuple<string, string>> assemblies)
    {
      // Entries from index 1 onward load first and entry 0 loads last, and only entry 0's Assembly
      // is returned. An empty list throws ArgumentOutOfRangeException at assemblies[0].
      for (int ii = 1; ii < assemblies.Count; ii++)
      {
        LoadAssembly(assemblyFolder, assemblies[ii]);
      }
      return LoadAssembly(assemblyFolder, assemblies[0]);
    }

    private static Assembly LoadAssembly(string assemblyFolder, Tuple<string, string> assembly)
    {
      var fullPath = GetFullPath(assemblyFolder, assembly.Item1);

      if (!File.Exists(fullPath))
        throw new InvalidOperationException(string.Format("Unable to load sensor assembly from location '{0}'.", fullPath));

      var hash = HashEngine.CalculateHashOfFile(fullPath);
      // The hashes are compared as exact base64 strings.
      if (hash != assembly.Item2)
        throw new InvalidOperationException(string.Format("Assembly {0} could not be loaded, because the hash code is not correct. Expected: {1}, Actual: {2}", assembly.Item1, assembly.Item2, hash));


      return Assembly.LoadFrom(fullPath);
    }

    /// <summary>
    /// Replaces any existing file with the decoded bytes; malformed base64 throws FormatException
    /// before anything is written.
    /// </summary>
    public static void SaveAssembly(string assemblyFolder, string assemblyName, string base64Bytes)
    {
      var fullPath = GetFullPath(assemblyFolder, assemblyName);
      var bytes = Convert.FromBase64String(base64Bytes);
      File.WriteAllBytes(fullPath, bytes);
    }

    public static ExistEnum ExistsWithSameHash(string assemblyFolder, Tuple<string, string> assemblyInfo)
    {
      var fullPath = GetFullPath(assemblyFolder, assemblyInfo.Item1);

      if (!File.Exists(fullPath))
        return ExistEnum.DoesNotExist;

      var hash = HashEngine.CalculateHashOfFile(fullPath);
      if (hash != assemblyInfo.Item2)
        return ExistEnum.ExistsWithOtherHash;

      return ExistEnum.ExistsWithSameHash;
    }

    private static string GetFullPath(string assemblyFolder, string assemblyName)
    {
      // For example, folder "plugins" and name "Sensor" give plugins\Sensor.dll on Windows.
      return Path.Combine(assemblyFolder, string.Format("{0}.dll", assemblyName));
    }
  }
}
