/*
 * Result codes, stored as short on results, cast back in ComputeLogRecord; unknown values reach
 * its default case.
 */
namespace Garbedor.Infra.Sensor.Ping
{
	internal enum ResultCode : int
	{
		OK = 0,

		// network errors and timeouts
		InvalidIpAddressError = 10101,
		HostnameLookupError = 10102,
		TimeoutError = 10103,
		PingError = 10104,

		// quality errors
		RoundtripWarning = 10110,
		PacketLossWarning = 10111,
		RoundtripError = 10112,
		PacketLossError = 10113
	}
}
