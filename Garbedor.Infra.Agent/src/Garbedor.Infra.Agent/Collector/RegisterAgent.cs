/*
 * Registers the agent with the collector using user credentials and stores the agent credentials
 * it returns. A fresh credential store is created and its info is sent with the registration. Only
 * after a successful reply are the agent credentials and the new store saved and the RSA key
 * copied into the existing store. A separate check refuses registration when a user is already
 * configured.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Converters;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.System;

namespace Garbedor.Infra.Agent.Collector
{
    internal class RegisterAgent
    {
        internal static string RegisterAgentAndSaveCredentials(CollectorClient client, string userName, string userPassword, string instanceName, VersionInfo version, CollectorSettings settings, CredentialStore credentialStore)
        {
            var versionDescription = version.GetDescriptions();
            // A null or empty instance name adds no Instance entry.
            if (!string.IsNullOrEmpty(instanceName))
            {
                versionDescription.Add("Instance", instanceName);
            }

            var newCredentialStore = CredentialStore.Create();

            var registration = new RegistrationRequest
            {
                Version = version.GetMessageVersion(),
                OperatingSystem = version.GetOperatingSystem(),
                AgentVersion = version.GetAgentVersion(),
                ProductVersion = version.GetProductVersion(),
                RegistrationDescriptions = versionDescription,
                CredentialStoreInfo = newCredentialStore.GetCredentialStoreInfo()
            };

            var registerTask = client.Call<RegistrationResponse>(CollectorClient.Location.Register, userName, userPassword, registration);
            // Blocks for at most settings.Timeout plus 10 seconds; for example, a Timeout of 30
            // waits up to 40 seconds.
            Task.WhenAny(registerTask, Task.Delay(TimeSpan.FromSeconds(settings.Timeout + 10))).Wait();

            if (registerTask.IsFaulted)
            {
                // Rethrows the first inner exception of the task's AggregateException, or a
                // generic exception if there is none.
                throw registerTask.Exception?.InnerException ?? new Exception("Unknown http exception");
            }

            var registration_result = registerTask.Result;
            var agentCredentials = new AgentCredentials(registration_result.UserName, registration_result.Password);
            // Nothing is saved before this point, so a failed call leaves the stored credentials
            // unchanged.
            agentCredentials.Save();
            newCredentialStore.Save();            
            credentialStore.UpdateRsaKey(newCredentialStore);

            var result = registration_result.UserName;
            return result;
        }

        internal static void DemandNoUserConfigured()
        {
            if (SettingsEngine.UserIsAlreadyConfigured())
            {
                throw new ConsoleException($"Already registered. Use 'ReRegister' command if you wish to overwrite.");
            }
        }
    }
}
