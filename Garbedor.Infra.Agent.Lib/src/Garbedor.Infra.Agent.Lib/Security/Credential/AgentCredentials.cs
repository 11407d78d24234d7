/*
 * Holds the agent's name and password, either loaded from the settings file or passed in, and
 * stores them through SettingsEngine with the name in plain text and the password encrypted.
 */
namespace Garbedor.Infra.Agent.Lib.Security.Credential;

/// <summary>
/// Global definition of saved credentials.
/// This centralizes the use of AgentName FirstTimeCallForThisAccount and AgentPassword
/// </summary>
public class AgentCredentials
{
    public string AgentName { get; private set; }
    public string AgentPassword { get; private set; }
    public bool FirstTimeCallForThisAccount { get; set; }

    /// <summary>
    /// True only after the two-argument constructor, or after a Load that found both values
    /// non-empty; Load never resets it to false.
    /// </summary>
    public bool Valid { get; private set; }
        
    /// <summary>
    /// Loads settings from file
    /// </summary>
    public AgentCredentials()
    {
        Valid = false;
        Load();
    }
        
    /// <summary>
    /// Uses the spesificed non-encrypted username and password
    /// </summary>
    public AgentCredentials(string name, string password)
    {
        AgentName = name;
        AgentPassword = password;
        Valid = true;
        FirstTimeCallForThisAccount = true;
    }

    public void Save()
    {
        var settingsFile = SettingsEngine.GetSettingsFileName();
        // Each call reloads and rewrites the whole settings file, so the name is already saved if
        // encrypting the password throws.
        SettingsEngine.SaveStringValue(settingsFile, SettingsEngine.key.AgentName, AgentName, SettingsEngine.Mode.PlainText);
        SettingsEngine.SaveStringValue(settingsFile, SettingsEngine.key.AgentPassword, AgentPassword, SettingsEngine.Mode.Encrypted);
    }

    public void Load()
    {
        var settingsFile = SettingsEngine.GetSettingsFileName();
            
        AgentName = SettingsEngine.GetStringValue(settingsFile, SettingsEngine.key.AgentName, SettingsEngine.Mode.PlainText);
        AgentPassword = SettingsEngine.GetStringValue(settingsFile, SettingsEngine.key.AgentPassword, SettingsEngine.Mode.Encrypted);
        // This checks only for empty values, while IsAvailable also rejects whitespace, so a name
        // of a single space sets Valid yet leaves IsAvailable false.
        if (!string.IsNullOrEmpty(AgentName) && !string.IsNullOrEmpty(AgentPassword))
        {
            FirstTimeCallForThisAccount = true;
            Valid = true;
        }
    }

    public bool IsAvailable => !(string.IsNullOrWhiteSpace(AgentName) || string.IsNullOrWhiteSpace(AgentPassword));

    public void ResetCredentials()
    {
        AgentName = string.Empty;
        AgentPassword = string.Empty;
        Valid = false;
    }
}
