/*
 * Contract for a handler that adds and removes IAsyncTask instances by Guid, starts and stops
 * processing, and manages worker thread counts.
 */
using System;

namespace Garbedor.Infra.Agent.Lib.TaskManagement
{
    public interface ITaskHandler
    {
        void AddTask(IAsyncTask task);
        void RemoveTask(Guid taskGuid);
        bool Start();
        bool Stop();
        bool IsRunning();
        TaskSettings GetSettings();
        void SetMinimumThreads(int requestedWorkers);
        int GetAvailableThreads();
    }
}
