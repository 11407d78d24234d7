/*
 * Result codes for the CPU sensor: zero means success, 10901 to 10908 cover host, connection and
 * result failures, and 10910 and 10911 flag high CPU.
 */
namespace Garbedor.Infra.Sensor.Linux.CPU
{
    enum ResultCode
    {
        OK = 0,
        InvalidHost = 10901,
        HostnameLookupError = 10902,
        ConnectionError = 10903,
        AuthenticationError = 10904,
        TimeoutError = 10905,        
        UnexpectedEmptyResult = 10906,
        UnknownError = 10907,
        ErrorIgnored = 10908,
        CPUTooHighWarning = 10910,
        CPUTooHighError = 10911,
    }
}
