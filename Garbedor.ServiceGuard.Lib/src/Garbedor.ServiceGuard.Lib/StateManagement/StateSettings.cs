using System.Linq;

namespace Garbedor.ServiceGuard.Lib.StateManagement
{
    /// <summary>
    /// StateSettings
    /// </summary>
    public class StateSettings
    {
        /// <summary>
        /// Is this service an agent instance? Agent instances do not update any files
        /// </summary>
        public bool IsAgent { get; set; }
        /// <summary>
        /// Should the service check alive signals on processing service?
        /// This should be disabled on agent processing mode.
        /// </summary>
        public bool DoAliveCheck { get; set; }
        /// <summary>
        /// Number of seconds to wait for timeouts
        /// Default is 120 seconds
        /// </summary>
        public int Timeout { get; set; } = 120;
        /// <summary>
        /// After a number of seconds, do not wait for autorestart, and handle it manually to be sure a restart will occur
        /// Default is 15 seconds
        /// </summary>
        public int WaitRestart { get; set; } = 15;
        /// <summary>
        /// Timeout for checking for a required memory load.
        /// Default is 5 seconds
        /// </summary>
        public int LoadDataTimeout { get; set; } = 5;
        /// <summary>
        /// Timeout for waiting on a pipe connection before checking for a required memory load.
        /// Default is 35 seconds
        /// </summary>
        public int LoadDataConnectTimeout { get; set; } = 35;
        /// <summary>
        /// Number of restart attempts for update failure.
        /// Default is 3
        /// </summary>
        public int UpdateAttempts { get; set; } = 3;
        /// <summary>
        /// Timeout time for downloading all update files.
        /// Default is 7200s
        /// </summary>
        public int DownloadTimeout { get; set; } = 7200;
        /// <summary>
        /// Timeout for alive signals from other service
        /// Default is 15 minutes 900 seconds
        /// </summary>
        public int AliveTimeout { get; set; } = 15 * 60;
        /// <summary>
        /// Timeout for collector communication signals from other service
        /// Default is 60 minutes 3600 seconds
        /// </summary>
        public int CollectorComTimeout { get; set; } = 60 * 60;
    }
}
