namespace Garbedor.ServiceGuard.Lib;

/// <summary>
/// Settings of the local storage: the agent instance whose data folder is used.
/// </summary>
public class StorageSettings
{
    /// <summary>
    /// This is appended to the data folder name, so each instance keeps its own settings and update
    /// files.
    /// </summary>
    public string Instance { get; set; } = string.Empty;
}
