namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// The reason why the status is being reported.
	/// </summary>
	public enum ReasonEnum
	{
		/// <summary>
		/// Unknow status - probably not related to running',paused, or stopped.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// The sensor has been stopped.
		/// </summary>
		Stopped = 1,

		/// <summary>
		/// The sensor has been pasued.
		/// </summary>
		Paused = 2,

		/// <summary>
		/// The status is OK.
		/// </summary>
		OK = 3,

		/// <summary>
		/// The agentwatcher status is expired.
		/// </summary>
		Expired = 4,

		/// <summary>
		/// The agentwatcher is not configured yet.
		/// </summary>
		NotInitialized = 5
	}
}
