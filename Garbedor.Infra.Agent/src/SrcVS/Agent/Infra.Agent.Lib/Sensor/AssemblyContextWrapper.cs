/*
 * A collectible load context (second base argument true) that resolves a dependency to
 * "<name>.dll" in the entry assembly's directory when such a file exists, and otherwise falls back
 * to the default context.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace Garbedor.Infra.Agent.Sensor;

public class AssemblyContextWrapper : AssemblyLoadContext
{
    public AssemblyContextWrapper(string name) : base(name, true)
    {
    }

    protected override Assembly Load(AssemblyName assemblyName)
    {
        string assemblyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), assemblyName.Name);
        if (File.Exists(assemblyPath + ".dll"))
        {
            return Assembly.LoadFile(assemblyPath + ".dll");
        }

        return AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName);
    }
}
