/*
 * Builds the agent's data folder path under the machine-wide CommonApplicationData folder,
 * suffixed with the configured Instance setting so instances stay apart.
 */
using System;
using System.IO;

namespace Garbedor.Infra.Agent
{
    internal class Storage
    {
        internal static string GetLocalAppDataFolder()
        {
            string appDataFolder = string.Format("GarbedorInfraAgent{0}", AgentService.AgentSettings.Default.Instance);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appDataFolder);
        }        
    }
}
