using System;
using System.Diagnostics;

namespace Garbedor.Infra.Agent.Lib
{
    /// <summary> 
    /// Provide the current server UTC Time with synchronizing offset with the SyncService. 
    /// </summary> 
    public class AgentServiceTime : ISensorServiceTime
    {
        /// <summary>
        /// Service time is the last server reading, plus the span passed at calibration, plus local
        /// stopwatch time since then. Example: 12:00:00 with a 0.2 s span, read 5 s later, gives
        /// 12:00:05.2.
        /// </summary>
        private DateTime _lastServerTime;
        private Stopwatch _stopwatch;
        private TimeSpan _elapsedTimespan;
        private bool isCalibrated = false;

        /// <summary> 
        /// Initializes a new instance of the class. 
        /// </summary> 
        public AgentServiceTime()
        {
            _stopwatch = new Stopwatch();
        }

        /// <summary> 
        /// Calibrates 
        /// </summary> 
        public void Calibrate(DateTime currentServerTime, Stopwatch elapsedStopwatch)
        {
            // Stops the caller's stopwatch, and its Elapsed becomes the span added on top of the
            // server time.
            elapsedStopwatch.Stop();
            Calibrate(currentServerTime, elapsedStopwatch.Elapsed);
        }

        /// <summary> 
        /// Calibrates 
        /// </summary> 
        public void Calibrate(DateTime currentServerTime, TimeSpan timeSpan)
        {
            _elapsedTimespan = timeSpan;

            _stopwatch.Reset();
            _stopwatch.Start();

            DemandUtc(currentServerTime);
            _lastServerTime = currentServerTime;

            isCalibrated = true;
        }

        /// <summary> 
        /// Shows the local time offset. 
        /// </summary> 
        public TimeSpan LocalTimeOffset
        {
            get
            {
                // Positive when the local clock is ahead of the service.
                return DateTime.UtcNow.Subtract(GetCurrentTimeAtService());
            }
        }

        /// <summary> 
        /// Gets the current time at service. 
        /// </summary> 
        public DateTime GetCurrentTimeAtService()
        {
            // Throws until Calibrate has completed at least once.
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
                throw new InvalidOperationException(string.Format("The specified time is of Kind {0} instead of {1}."
                    , dateTime.Kind, DateTimeKind.Utc));
            }
        }
    }
}
