/*
 * Estimates the current time at the service from a UTC server timestamp plus time measured locally
 * since then. Calibrate must run first; until it does, GetCurrentTimeAtService and LocalTimeOffset
 * throw.
 */
using System;
using System.Diagnostics;

namespace Garbedor.Infra.Agent
{
    internal class AgentServiceTime
    {
        private DateTime _lastServerTime;
        private Stopwatch _stopwatch;
        private TimeSpan _elapsedTimespan;
        private bool isCalibrated = false;

        internal AgentServiceTime()
        {
            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// This call stops the caller's stopwatch, and its elapsed time is added on top of the
        /// server time. Example: server time 12:00:00, caller elapsed 0.3 s, queried 5 s later
        /// gives 12:00:05.3.
        /// </summary>
        internal void Calibrate(DateTime currentServerTime, Stopwatch elapsedStopwatch)
        {
            elapsedStopwatch.Stop();
            _elapsedTimespan = elapsedStopwatch.Elapsed;

            _stopwatch.Reset();
            _stopwatch.Start();
            // A non-UTC time throws here, after both stopwatches were already changed but before
            // isCalibrated is set.
            DemandUtc(currentServerTime);
            _lastServerTime = currentServerTime;
            isCalibrated = true;
        }

        internal TimeSpan LocalTimeOffset
        {
            get
            {
                // The result is positive when the local UTC clock is ahead of the estimated
                // service time.
                return DateTime.UtcNow.Subtract(GetCurrentTimeAtService());
            }
        }

        internal DateTime GetCurrentTimeAtService()
        {
            if (!isCalibrated)
            {
                throw new InvalidOperationException("The ServiceTime is not calibrated yet.");
            }

            return _lastServerTime.Add(_elapsedTimespan).Add(_stopwatch.Elapsed);
        }

        private void DemandUtc(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Utc)
            {
                throw new InvalidOperationException(string.Format("The specified time is of Kind {0} instead of {1}.", dateTime.Kind, DateTimeKind.Utc));
            }
        }
    }
}
