/*
 * Single-slot mailboxes shared between threads. They hold one pending worker command, one pending
 * answer, a finished flag and an invalidate-account flag. Every access takes a lock on the
 * instance. Adding to an occupied slot throws InvalidOperationException. Fetching returns the
 * content and empties the slot, so each command or answer is consumed once, and a caller must
 * fetch before the next add.
 */
using System;

namespace Garbedor.Infra.Agent
{
    internal class LocalCommandQueue
    {
        /// <summary>
        /// no_command marks the slot as empty.
        /// </summary>
        private WorkerCommand command = WorkerCommand.no_command;
        private bool invalidateAccountFlag = false;

        /// <summary>
        /// Null means no answer is waiting.
        /// </summary>
        private WorkerAnswer answer;
        private bool backgroundWorkerIsFinished;

        internal void AddWorkerCommand(WorkerCommand command)
        {
            lock (this)
            {
                // A second command before the first is fetched is rejected rather than
                // overwritten.
                if (this.command != WorkerCommand.no_command)
                {
                    throw new InvalidOperationException("There is already a command in the queue.");
                }
                this.command = command;
            }
        }

        /// <summary>
        /// Returns no_command when the slot is empty. Otherwise it returns the stored command and
        /// clears the slot in the same locked step.
        /// </summary>
        internal WorkerCommand FetchWorkerCommand()
        {
            lock (this)
            {
                if (this.command == WorkerCommand.no_command)
                {
                    return WorkerCommand.no_command;
                }
                var result = this.command;
                this.command = WorkerCommand.no_command;
                return result;
            }
        }

        internal void AddWorkerAnswer(WorkerAnswer.type type, Exception ex)
        {
            lock (this)
            {
                // A second answer before the first is fetched is rejected rather than overwritten.
                if (this.answer != null)
                {
                    throw new InvalidOperationException("There is already an answer in the queue.");
                }
                this.answer = new WorkerAnswer { Type = type, Exception = ex };
            }
        }

        /// <summary>
        /// Returns null when no answer is waiting. Otherwise it returns the answer and clears the
        /// slot.
        /// </summary>
        internal WorkerAnswer FetchWorkerAnswer()
        {
            lock (this)
            {
                if (this.answer == null)
                {
                    return null;
                }
                var result = this.answer;
                this.answer = null;
                return result;
            }
        }

        internal void MarkBackgroundWorkerIsFinished()
        {
            lock (this)
            {
                // Only ever set to true; no method resets it.
                this.backgroundWorkerIsFinished = true;
            }
        }

        internal bool BackgroundWorkerIsFinished
        {
            get
            {
                lock (this)
                {
                    return this.backgroundWorkerIsFinished;
                }
            }
        }

        internal void SetInvalidateAccountFlag(bool value)
        {
            lock (this)
            {
                invalidateAccountFlag = value;
            }
        }

        internal bool GetInvalidateAccountFlag()
        {
            lock (this)
            {
                return invalidateAccountFlag;
            }
        }
    }
}
