namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// ServiceGuard custom result codes - Range 12001-12499
	/// </summary>
	internal enum AgentWatcherResultCodeEnum : short
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 12001,

		/// <summary>
		/// AgentWatcher has been stopped
		/// </summary>
		Stopped = 12002,

		/// <summary>
		/// AgentWatcher has been put on pause
		/// </summary>
		Paused = 12003,

		/// <summary>
		/// AgentWatcher status is too old
		/// </summary>
		Expired = 12004,

		/// <summary>
		/// AgentWatcher not configured yet
		/// </summary>
		NotInitalized = 12005
	}
}
