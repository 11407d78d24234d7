/*
 * Runs work on the .NET thread pool while counting items that have been queued but not yet
 * finished, so a caller can block in WaitUntilQueueEmpty until all submitted work has completed.
 */
using System.Threading;

namespace Garbedor.Infra.Agent.Queue {
    public class TrackingThreadPoolWrapper {

        int _queueLength;
        object _lockObject = new object();

        public TrackingThreadPoolWrapper() {
            _queueLength = 0;
        }

        public void QueueWorkItem(WaitCallback workAction, object? state = null) {

            lock (_lockObject) {
                // Incremented before queueing, so a waiter cannot see zero between submission and
                // the start of the work.
                _queueLength += 1;
            }

            ThreadPool.QueueUserWorkItem((object? innerState) => {
                try {
                    workAction.Invoke(innerState);
                } finally {
                    lock (_lockObject) {
                        _queueLength -= 1;
                    }
                }
            }, state);
        }

        public void WaitUntilQueueEmpty() {

            while (true) {
                lock (_lockObject) {
                    if (_queueLength <= 0) {
                        break;
                    }
                }

                // Polls every half second, with no timeout.
                Thread.Sleep(500);
            }
        }
    }
}
