/*
 * Names the integer result codes that the Connect sensor stores, which ConnectSensorServer casts
 * to this enum to pick log messages and levels.
 */
namespace Garbedor.Infra.Sensor.Connect
{
    /// <summary>
    /// Result codes of the Connect sensor.
    /// </summary>
    internal enum ResultCode : int
    {
        /// <summary>
        /// Zero is the only success code; ConnectSensorServer adds an ErrorInfo log block for any
        /// other value, warnings included.
        /// </summary>
        OK = 0,
        ConnectError = 10001,
        InvalidIpAddressError = 10002,
        HostnameLookupError = 10003,
        TimeoutError = 10004,
        RetryWarning = 10010,
        ConnectionTimeWarning = 10011,
        RetryError = 10012,
        ConnectionTimeError = 10013,
    }
}
