using System;

namespace Garbedor.Infra.Agent.Lib
{
    /// <summary>
    /// The service's current time as the sensors see it.
    /// </summary>
    public interface ISensorServiceTime
    {
        /// <summary>
        /// timeSpan is added to currentServerTime when the current service time is computed.
        /// </summary>
        void Calibrate(DateTime currentServerTime, TimeSpan timeSpan);

        TimeSpan LocalTimeOffset { get; }

        DateTime GetCurrentTimeAtService();
    }
}
