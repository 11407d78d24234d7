/*
 * Declares control over a single service: reading its running state, start attempts, last-seen
 * time and versions, requesting a start or stop, and switching automatic restart on or off.
 */
using System;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public interface IServiceControl
    {
        bool IsRunning { get; }
        bool LastStartFailed { get; }
        int StartAttempts { get; }
        DateTime LastSeen { get; }
        Version ServiceVersion { get; }
        string ServiceProductVersion { get; }

        string GetName();
        ServiceControl.ServiceStatus GetStatus();
        void RequestStart();
        void RequestStop();
        void SetAutoRestart(bool autoRestart);
    }
}
