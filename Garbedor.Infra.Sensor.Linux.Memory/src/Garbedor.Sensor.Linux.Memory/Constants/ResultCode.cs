/*
 * Result codes a memory sensor reports: zero for OK, and 11001 to 11015 for failures and memory
 * threshold warnings or errors.
 */
using System;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
	/// <summary>
	/// This enumeration is used for storing the sensor result code  
	/// </summary>
	enum ResultCode
	{
		/// <summary>
		/// SensorState stores these values as short, so every value must stay within Int16 range.
		/// </summary>
		OK                              = 0,
		InvalidHost                     = 11001,
		HostnameLookupError             = 11002,
		ConnectionError                 = 11003,
		AuthenticationError             = 11004,
		TimeoutError					= 11005,
		UnexpectedEmptyResult			= 11006,
		UnknownError					= 11007,
		ErrorIgnored					= 11008,
		
		FreeMemoryTooLowWarning			= 11010,
		FreeMemoryTooLowError			= 11011,
		UsedMemoryTooHighWarning		= 11012,
		UsedMemoryTooHighError			= 11013,
		ParseError						= 11014,
		InvalidTotalMemory				= 11015,
	}
}
