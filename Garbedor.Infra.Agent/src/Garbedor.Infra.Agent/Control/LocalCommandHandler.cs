/*
 * Interactive console controller for the agent. It extends the shared CommandHandler with
 * agent-specific commands, and on its first Execute it prints the Info report and may restore
 * saved sensor workers instead of reading a command. Later calls go to the base command loop.
 * Start and Stop drive the task handler and the collector in a fixed order, and Stop also persists
 * the sensor workers together with the stored credential names. The StateManager is switched into
 * console mode as soon as the handler is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Control.ConsoleCommands;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.ServiceGuard.Lib.System;

namespace Garbedor.Infra.Agent.Control
{
    public class LocalCommandHandler : CommandHandler, IControl
    {
        private readonly ILogger<IControl> _logger;
        private readonly ICollectorHandler _collector;
        private readonly VersionInfo _version;
        private readonly ITaskHandler _task;
        private readonly IMessageQueue _queue;
        private readonly ISensorWorkers _sensors;
        private readonly StateManager _state;
        private readonly CredentialStore _credentials;
        private readonly AgentCredentials _agentCredentials;
        private readonly IServiceControl _service;
        private readonly CollectorClient _client;

        /// <summary>
        /// Distinguishes the startup call of Execute from later ones; it is cleared before the Info
        /// report runs.
        /// </summary>
        private bool _isFirstCall = true;

        public LocalCommandHandler(
            ICollectorHandler collector,
            VersionInfo version,
            IMessageQueue queue,
            ITaskHandler task,
            ISensorWorkers sensors,
            StateManager state,
            CredentialStore credentials,
            IPipe pipe,
            IServiceControl service,
            AgentCredentials agentCredentials,
            CollectorClient client,
            ILogger<IControl> logger)
            : base(pipe, service, logger)
        {
            _logger = logger;
            _collector = collector;
            _version = version;
            _task = task;
            _queue = queue;
            _sensors = sensors;
            _state = state;
            _service = service;
            _credentials = credentials;
            _agentCredentials = agentCredentials;
            _client = client;

            // Console mode is set in the constructor, so it is already on before the first
            // Execute.
            _state.SetConsoleMode(true);
        }

        public override void Execute()
        {
            if (_isFirstCall)
            {
                _isFirstCall = false;

                ConsoleOutput output = Parse("Info").Execute(this);
                output.WriteToConsole();

                // Saved workers are restored only when the service is already running and the
                // state manager asks for a data load; the credentials are then marked as not being
                // a first call for this account.
                if (_service.IsRunning && _state.RequireLoadData())
                {
                    _agentCredentials.FirstTimeCallForThisAccount = false;
                    _sensors.RestoreWorkers();
                }
            }
            else
            {
                base.Execute();
            }
        }

        /// <summary>
        /// Each read builds a new list: the base definitions followed by six agent commands created
        /// from the current fields.
        /// </summary>
        public override IEnumerable<CommandDef> AvailableCommandDefs
        {
            get
            {
                IEnumerable<CommandDef> defaultDefs = base.AvailableCommandDefs;

                List<CommandDef> myDefs = defaultDefs.ToList();

                myDefs.Add(new CommandDefInfo(_version, _collector.GetSettings()));
                myDefs.Add(new CommandDefStart());
                myDefs.Add(new CommandDefStop());
                myDefs.Add(new CommandDefRegister(_version, _collector, _queue, _client, _credentials));
                myDefs.Add(new CommandDefReRegister(_version, _collector, _queue, _client, _credentials));
                myDefs.Add(new CommandDefInfoMessageQueue(_queue));

                return myDefs;
            }
        }

        public override string Start()
        {
            // The task handler is started before the collector.
            _task.Start();
            _collector.Start();

            return "The agent is started";
        }

        public override string Stop()
        {
            _task.Stop();
            _logger.LogDebug($"Stopped tasks: {DateTime.Now}");

            // The collector is stopped with false and awaited synchronously, so workers are stored
            // only after it has fully stopped.
            System.Threading.Tasks.Task<bool> stopCollector = _collector.Stop(false);
            stopCollector.Wait();
            _logger.LogDebug($"Stopped collector: {DateTime.Now}");

            // Workers are stored last, keyed by the credential names present at stop time.
            _sensors.StoreWorkers(_credentials.GetCredentialNames());

            return "The agent is stopped";
        }

        public override bool IsRunning()
        {
            // Running means both parts are running; if only one is up, this returns false.
            return _collector.IsRunning() && _task.IsRunning();
        }
    }
}
