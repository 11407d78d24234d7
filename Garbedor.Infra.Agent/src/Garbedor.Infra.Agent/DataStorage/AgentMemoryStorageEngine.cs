#region Using

using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Garbedor.Infra.Agent.Lib;
using Garbedor.ServiceGuard.Lib;
using Garbedor.ServiceGuard.Lib.Update;

#endregion

namespace Garbedor.Infra.Agent.DataStorage;

public class AgentMemoryStorageEngine
{
    public static void StoreStateInFile(AgentMemoryData data)
    {
        var memoryFilePath = GetMemoryFilePath();
        using StreamWriter writer = File.CreateText(memoryFilePath);
        new JsonSerializer().Serialize(writer, data);
    }

    public static AgentMemoryData RestoreStateFromFile(ILogger logger)
    {
        var memoryFileName = GetMemoryFilePath();
        if (File.Exists(memoryFileName))
        {
            var memoryData = JsonConvert.DeserializeObject<AgentMemoryData>(File.ReadAllText(memoryFileName));
            // Stale or foreign snapshots are treated the same as a missing file. Callers must
            // handle null in both cases.
            if (memoryData != null && memoryData.IsValid())
            {
                logger.LogInformation("Valid memory data file read.");
                return memoryData;
            }

            logger.LogWarning("Invalid data memory file read. Returning empty memory");
            return null;
        }

        logger.LogWarning("Tried to restore agent memory data, but file dit not exists");
        return null;
    }

    private static string GetMemoryFilePath()
    {
        var storage = new Storage(new OptionsWrapper<StorageSettings>(new StorageSettings()));
        var appDataFolder = storage.GetLocalAppDataFolder();
        // The file is named after the agent, for example an agent called "alpha" gives
        // "alpha.garbedor" in the local app data folder.
        return Path.Combine(appDataFolder, GetAgentName() + ".garbedor");
    }

    public static string GetAgentName()
    {
        string settingsFileName = SettingsEngine.GetSettingsFileName();
        return SettingsEngine.GetStringValue(settingsFileName, SettingsEngine.key.AgentName, SettingsEngine.Mode.PlainText);
    }
}
