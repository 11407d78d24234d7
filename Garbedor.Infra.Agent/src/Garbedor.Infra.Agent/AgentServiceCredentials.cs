/*
 * Holds the agent's service name and password and stores them through SettingsEngine in the
 * settings file, the name as plain text and the password in encrypted mode. Load reads both back
 * and sets FirstTimeCallForThisAccount to true on the new object.
 */
namespace Garbedor.Infra.Agent;

internal class AgentServiceCredentials
{
    internal string AgentName { get; set; }

    internal string AgentPassword { get; set; }

    internal bool FirstTimeCallForThisAccount { get; set; }

    internal void Save()
    {
        var fileName = SettingsEngine.GetSettingsFileName();
        SettingsEngine.SaveStringValue(fileName, SettingsEngine.key.AgentName, AgentName, SettingsEngine.Mode.PlainText);
        SettingsEngine.SaveStringValue(fileName, SettingsEngine.key.AgentPassword, AgentPassword, SettingsEngine.Mode.Encrypted);
    }

    internal static AgentServiceCredentials Load()
    {
        var fileName = SettingsEngine.GetSettingsFileName();
        return new AgentServiceCredentials
        {
            AgentName = SettingsEngine.GetStringValue(fileName, SettingsEngine.key.AgentName, SettingsEngine.Mode.PlainText),
            AgentPassword = SettingsEngine.GetStringValue(fileName, SettingsEngine.key.AgentPassword, SettingsEngine.Mode.Encrypted),
            FirstTimeCallForThisAccount = true
        };
    }

    public bool IsAvailable
    {
        get
        {
            // Both values must contain non-whitespace text, so this is false after
            // ResetCredentials, which sets both to empty strings.
            return !string.IsNullOrWhiteSpace(AgentName) && !string.IsNullOrWhiteSpace(AgentPassword);
        }
    }

    internal void ResetCredentials()
    {
        AgentName = string.Empty;
        AgentPassword = string.Empty;
    }
}
