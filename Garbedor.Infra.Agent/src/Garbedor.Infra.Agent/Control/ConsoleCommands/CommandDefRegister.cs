/*
 * Console command that registers the agent with the collector service using a username, a password
 * and an optional account name. It validates the argument count, calls
 * RegisterAgent.DemandNoUserConfigured, and then delegates registration and credential saving to
 * RegisterAgent. Only after that does it flag the collector and the message queue.
 */
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Queue;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.System;

namespace Garbedor.Infra.Agent.Control.ConsoleCommands
{
    public class CommandDefRegister : CommandDef
    {
        private readonly CollectorClient _client;
        private readonly VersionInfo _version;
        private readonly ICollectorHandler _collector;
        private readonly IMessageQueue _queue;
        private readonly CredentialStore _credentialStore;

        public override IEnumerable<string> Words => new List<string> {"Register"};

        public CommandDefRegister(
            VersionInfo version,
            ICollectorHandler collector,
            IMessageQueue queue,
            CollectorClient client,
            CredentialStore credentialStore)
        {
            _version = version;
            _collector = collector;
            _queue = queue;
            _client = client;
            _credentialStore = credentialStore;
        }

        public override ConsoleOutput Execute(string line, ICommandHandler handler)
        {
            // The parsed list includes the command word itself at index 0, which is why the
            // username is read from index 1.
            List<string> args = line.ParseArguments().ToList();
            // "Register user pass" gives 3 entries and "Register user pass account" gives 4; any
            // other count is rejected before anything else runs.
            if (args.Count() < 3 || args.Count() > 4)
            {
                throw new ConsoleException(
                    $"The 'Register' command requires 3 or 4 params, but you supplied {args.Count() - 1}.");
            }

            // Runs after the argument check and before any registration request is made.
            RegisterAgent.DemandNoUserConfigured();

            string username = args[1];
            string password = args[2];
            // When no account name is given, an empty string is passed on.
            string accountName = args.Count() == 4 ? args[3] : string.Empty;

            string newName = RegisterAgent.RegisterAgentAndSaveCredentials(
                _client,
                username,
                password,
                accountName,
                _version,
                _collector.GetSettings(),
                _credentialStore);

            // These flags are set only once RegisterAgentAndSaveCredentials has returned, so a
            // registration that throws leaves both untouched.
            _collector.SetInvalidateAccountFlag(true);
            _queue.RequireImmediateCommunication(true);

            return new ConsoleOutput($"Agent {newName} registered.");
        }

        public override string Description =>
            "Registers this agent as a new agent to the Garbedor Infra service. Specify your Garbedor Infra username and password to register.";
    }
}
