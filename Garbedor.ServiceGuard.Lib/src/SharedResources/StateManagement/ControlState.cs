/*
 * Enumerates control states: startup, running, staged service restarts with their waits,
 * self-restart, stopping, and update phases from start through download, file replacement, restore
 * and clean-up.
 */
namespace Garbedor.ServiceGuard.Lib.StateManagement
{
    public enum ControlState
    {
        Starting,
        Running,
        RestartService,
        RestartServiceWaitConfirm,
        RestartServiceWaitStopped,
        RestartServiceWaitAlive,
        RestartServiceManually,
        RestartServiceWaitData,
        RestartMe,
        WaitRestart,
        Stopping,
        UpdateStart,
        UpdateDownloading,
        UpdateFiles,
        UpdateRestore,
        UpdateCleanUp
    }
}
