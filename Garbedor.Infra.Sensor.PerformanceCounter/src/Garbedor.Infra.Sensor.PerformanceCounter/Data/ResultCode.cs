/*
 * Result codes for the performance-counter sensor, stored as int: OK is zero, and every other code
 * lies between 10301 and 10321.
 */
namespace Garbedor.Infra.Sensor.PerformanceCounter
{
    internal enum ResultCode : int
    {
        OK = 0,
        CounterCreateError = 10301,
        LogonError = 10302,
        ImpersonateError = 10303,
        PerformanceCounterNotFound = 10304,
        AccessDenied = 10305,
        UnknownError = 10309,
        ErrorIgnored = 10310,
        ValueTooLowError = 10311,
        ValueTooHighError = 10312,
        ValueTooLowWarning = 10320,
        ValueTooHighWarning = 10321
    }
}
