/*
 * Result codes for a disk space check: 0 is success, and the others are failures or low-space
 * outcomes. ComputeLogRecord reads them from short fields by casting.
 */
namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    internal enum ResultCode
    {
        OK = 0,
        InvalidHost = 10801,
        HostnameLookupError = 10802,
        ConnectionError = 10803,
        AuthenticationError = 10804,
        TimeoutError = 10805,
        UnexpectedEmptyResult = 10806,
        UnknownError = 10807,
        ErrorIgnored = 10808,

        FreeDiskSpaceTooLowWarning = 10810,
        FreeDiskSpaceTooLowError = 10811
    }
}
