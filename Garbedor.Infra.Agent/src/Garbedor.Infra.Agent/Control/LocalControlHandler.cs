/*
 * Non-interactive controller used when the agent runs without a console. On the first Execute it
 * restores saved sensor workers, if the state manager asks for it, and then starts the tasks and
 * the collector; later Execute calls do nothing. Stop mirrors LocalCommandHandler.Stop but passes
 * true when stopping the collector. Stopping the hosting service is delegated to an action
 * supplied through SetStopAction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.SensorHelper;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.StateManagement;

namespace Garbedor.Infra.Agent.Control
{
    internal class LocalControlHandler : IControl
    {
        private readonly ILogger<IControl> _logger;
        private readonly ICollectorHandler _collector;
        private readonly ITaskHandler _task;
        private readonly ISensorWorkers _sensors;
        private readonly CredentialStore _credentials;
        private readonly StateManager _state;
        private readonly AgentCredentials _agentCredentials;
        /// <summary>
        /// Set by SetStopAction; while it is null, StopService does nothing.
        /// </summary>
        private Action _stopAction;
        private bool _isFirstCall = true;

        public LocalControlHandler(
            ICollectorHandler collector,
            ITaskHandler task,
            ISensorWorkers sensors,
            StateManager state,
            CredentialStore credentials,
            AgentCredentials agentCredentials,
            ILogger<IControl> logger)
        {
            _logger = logger;
            _collector = collector;
            _task = task;
            _sensors = sensors;
            _credentials = credentials;
            _state = state;
            _agentCredentials = agentCredentials;
        }

        public string Start()
        {            
            _task.Start();
            _collector.Start();            

            return string.Empty;
        }

        public string Stop()
        {
            _task.Stop();
            var myTask = _collector.Stop(true);
            // Waits synchronously, so the workers are stored only after the collector has stopped.
            myTask.Wait();

            _sensors.StoreWorkers(_credentials.GetCredentialNames());

            return string.Empty;
        }

        public void Execute()
        {
            if (_isFirstCall)
            {
                if (_state.RequireLoadData())
                {
                    _logger.LogInformation("Restoring state from memory file");
                    _agentCredentials.FirstTimeCallForThisAccount = false;
                    _sensors.RestoreWorkers();
                }

                Start();

                // The flag is cleared only after Start returns, so if Start throws, the next
                // Execute attempts the restore and start again.
                _isFirstCall = false;
            }
        }

        public void StopService()
        {
            if (_stopAction != null)
            {
                _stopAction();
            }
        }

        public IEnumerable<CommandDef> GetCommandDefs()
        {
            // Returns null, not an empty sequence, so callers must handle null.
            return null;
        }

        public void SetStopAction(Action action)
        {
            _stopAction = action;
        }

        public bool IsRunning()
        {
            return _collector.IsRunning() && _task.IsRunning();
        }
    }
}
