/*
 * Gives callers a blocking, state-checked front end to Worker. Each operation checks the recorded
 * status, records the new one, then queues a command and polls every 200 ms until the worker
 * answers. An exception raised on the worker side is rethrown wrapped in AsyncException. Dispose
 * stops a running worker, sends quit and waits until the background loop reports it has finished.
 */
using System;
using Garbedor.Infra.Shared.Messaging;
using System.Threading;

namespace Garbedor.Infra.Agent;

internal class WorkerWrapper : IDisposable
{
    private TimeSpan SLEEP_TIME = TimeSpan.FromMilliseconds(200);
    private WorkerStatus currentStatus;
    private LocalCommandQueue localCommandQueue;
    private Worker worker;

    internal enum WorkerStatus
    {
        stopped, running, paused
    }

    internal WorkerWrapper(bool isService)
    {
        localCommandQueue = new LocalCommandQueue();
        worker = new Worker(localCommandQueue, isService);
    }

    internal string Start()
    {
        DemandWorkerState(WorkerStatus.stopped);
        // CurrentStatus changes before the command is sent, so it keeps the new value even when
        // the worker answers with an exception.
        CurrentStatus = WorkerStatus.running;
        QueueCommandAndWaitForAnswer(WorkerCommand.start);
        return "The agent is now active.";
    }

    internal string Stop()
    {
        DemandWorkerState(WorkerStatus.running, WorkerStatus.paused);
        CurrentStatus = WorkerStatus.stopped;
        QueueCommandAndWaitForAnswer(WorkerCommand.stop);
        return "The agent has stopped.";
    }

    internal string Pause()
    {
        DemandWorkerState(WorkerStatus.running);
        CurrentStatus = WorkerStatus.paused;
        QueueCommandAndWaitForAnswer(WorkerCommand.pause);
        return "The agent is now pausing.";
    }

    internal string Continue()
    {
        DemandWorkerState(WorkerStatus.paused);
        CurrentStatus = WorkerStatus.running;
        // Continue sends the same start command as Start; the worker handles both alike.
        QueueCommandAndWaitForAnswer(WorkerCommand.start);
        return "The agent is now active.";
    }

    internal void InvalidateAccount()
    {
        localCommandQueue.SetInvalidateAccountFlag(true);
        worker.RequireImmediateCommunication();
    }

    internal WorkerStatus CurrentStatus
    {
        get
        {
            // Reads and writes of currentStatus are serialized by locking on the wrapper instance.
            lock (this)
            {
                return currentStatus;
            }
        }
        set
        {
            lock (this)
            {
                currentStatus = value;
            }
        }
    }

    private void QueueCommandAndWaitForAnswer(WorkerCommand workerCommand)
    {
        localCommandQueue.AddWorkerCommand(workerCommand);
        // Polling has no timeout: the call returns only once the worker loop has answered.
        var answer = localCommandQueue.FetchWorkerAnswer();
        while (answer == null)
        {
            Thread.Sleep(SLEEP_TIME);
            answer = localCommandQueue.FetchWorkerAnswer();
        }

        switch (answer.Type)
        {
            case WorkerAnswer.type.ok:
                {
                    return;
                }
            case WorkerAnswer.type.exception:
                {
                    throw new AsyncException(answer.Exception);
                }
            default:
                {
                    throw new InvalidOperationException(string.Format("Unknown answer type {0}.", answer.Type));
                }
        }
    }

    private void DemandWorkerState(WorkerStatus expectedStatus)
    {
        if (CurrentStatus != expectedStatus)
        {
            throw new InvalidOperationException(string.Format("This command is only valid if the worker is {0}, not {1}", expectedStatus, CurrentStatus));
        }
    }

    private void DemandWorkerState(WorkerStatus expectedWorkerStatus1, WorkerStatus expectedWorkerStatus2)
    {
        if (CurrentStatus != expectedWorkerStatus1 && CurrentStatus != expectedWorkerStatus2)
        {
            throw new InvalidOperationException(string.Format("This command is only valid if the worker is {0} or {1}, not {2}", expectedWorkerStatus1, expectedWorkerStatus2, CurrentStatus));
        }
    }

    public void Dispose()
    {
        // A paused worker is not stopped first; quit is still accepted because pause already
        // cleared the worker's active flag.
        if (CurrentStatus == WorkerStatus.running)
        {
            Stop();
        }
        QueueCommandAndWaitForAnswer(WorkerCommand.quit);
        // Waiting on BackgroundWorkerIsFinished covers the loop's last pass after the quit answer,
        // until it marks itself finished.
        while (!localCommandQueue.BackgroundWorkerIsFinished)
        {
            Thread.Sleep(SLEEP_TIME);
        }
    }

    internal string GetFriendlyStatus()
    {
        return this.CurrentStatus.ToString();
    }
}

/// <summary>
/// Carries the worker's reply to one command: ok, or exception with the thrown Exception attached.
/// </summary>
internal class WorkerAnswer
{
    internal enum type
    {
        ok, exception
    }

    internal type Type { get; set; }

    internal Exception Exception { get; set; }
}
