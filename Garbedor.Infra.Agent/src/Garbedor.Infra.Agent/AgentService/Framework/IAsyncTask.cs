using System;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// A task that can be executed with the async process framework.
    /// </summary>
    internal interface IAsyncTask
    {
        Guid TaskGuid { get; }

        bool TaskIsAvailable { get; }

        /// <summary>
        /// Writable, unlike the other members, so the caller can set the running state.
        /// </summary>
        bool TaskIsRunning { get; set; }

        void Execute(Object data);
    }
}
