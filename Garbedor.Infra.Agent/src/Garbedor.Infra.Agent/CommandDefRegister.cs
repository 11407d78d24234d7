/*
 * Handles the Register console command. It checks the argument count and requires that no user is
 * configured yet. It then registers with the given username, password and optional instance, flags
 * the account as invalid through the worker wrapper, and reports the new agent name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Agent;

internal class CommandDefRegister : CommandDef
{
    internal override ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper)
    {
        var parameters = line.ParseArguments().ToList();
        // parameters[0] is the command word itself, so the message reports one fewer than the
        // count: 'Register user' gives 2 items, fails, and reports 1 param.
        if (parameters.Count() < 3 || parameters.Count() > 4)
        {
            throw new Garbedor.Infra.Agent.Lib.ConsoleException(string.Format("The 'Register' command requires 3 or 4 params, but you supplied {0}.", parameters.Count() - 1));
        }

        RegisterAgent.DemandNoUserConfigured();

        var username = parameters[1];
        var password = parameters[2];
        var instance = parameters.Count() == 4 ? parameters[3] : string.Empty;

        var agentName = RegisterAgent.RegisterAgentAndSaveCredentials(username, password, instance);

        workerWrapper.InvalidateAccount();

        return new ConsoleOutput(string.Format("Agent {0} registered.", agentName));
    }

    internal override IEnumerable<string> Words
    {
        get
        {
            return new List<string> { "Register" };
        }
    }

    internal override string Description
    {
        get
        {
            return "Registers this agent as a new agent to the Garbedor Infra service. Specify your Garbedor Infra username and password to register.";
        }
    }
}
