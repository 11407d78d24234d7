using System;

namespace Garbedor.Infra.Agent.Lib.TaskManagement
{
    /// <summary>
    /// Interface for classes which may be run asynchronously with the TaskHandler class
    /// </summary>
    public interface IAsyncTask
    {
        /// <summary>
        /// Method which task handlers may call to run the task
        /// </summary>
        /// <param name="data">An object which may be passed into the method to be worked on</param>
        void ExecuteWorker(object data);

        /// <summary>
        /// Identifies the task to ITaskHandler.RemoveTask, so it should stay the same for the
        /// task's whole lifetime.
        /// </summary>
        Guid TaskGuid { get; }
        bool TaskIsScheduled { get; set; }
        bool TaskIsAvailable { get; }

        /// <summary>
        /// If the task has been started, the time that it was started.
        /// </summary>
        DateTime? TaskStartTime { get; }

        /// <summary>
        /// If the task has been completed, the time that it was completed.
        /// </summary>
        DateTime? TaskCompletionTime { get; }
        bool TaskIsRunning { get; }
    }
}
