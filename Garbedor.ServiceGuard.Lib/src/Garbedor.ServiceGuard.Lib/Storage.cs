/*
 * Builds the path of the agent's data folder: GarbedorInfraAgent followed by the instance name,
 * under the machine-wide common application data folder.
 */
using System;
using System.IO;
using Microsoft.Extensions.Options;

namespace Garbedor.ServiceGuard.Lib;

/// <summary>
/// The agent's local data folder (settings, credentials, memory file).
/// </summary>
public class Storage
{
    private readonly StorageSettings _settings;

    public Storage(IOptions<StorageSettings> settings)
    {
        _settings = settings.Value;
    }

    public string GetLocalAppDataFolder()
    {
        // Instance "2" gives GarbedorInfraAgent2. The folder is not created here.
        string appDataFolder = string.Format("GarbedorInfraAgent{0}", _settings.Instance);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appDataFolder);
    }
}
