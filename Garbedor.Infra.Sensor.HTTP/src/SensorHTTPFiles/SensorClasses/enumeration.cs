using Garbedor.Infra.Sensor.HTTP;

namespace Garbedor.Infra.Sensor.HTTP
{
    /// <summary>
    /// Member order mirrors the raw data feed ids 0 to 4 that HTTPSensorServer switches on.
    /// Reordering members would attach values to the wrong feed.
    /// </summary>
    public enum DataFeed { TotalTime, DownloadTime, DownloadSize, ConnectionTime, ResolveTime }

    /// <summary>
    /// The error code of a sensor result (no codes beyond the result code so far)
    /// </summary>
    public enum HttpErrorCode { NoErrors = 0 }

    /// <summary>
    /// All possible values for the result code of the sensor run
    /// </summary>
    public enum ResultCode
    {
        /// <summary>
        /// Results carry these as plain ints. A stored value that is not listed here still gets a
        /// generic log message.
        /// </summary>
        OK = 0,
        HostnameLookupError = 10601,
        TimeoutError = 10603,
        UnexpectedHttpResultCode = 10604,
        InvalidURI = 10605,
        HttpConnectionError = 10606,
        HttpProtocolError = 10607,
        HttpException = 10608,
        ReadCanceled = 10609,
        ReadException = 10610,
        MatchPatternNoMatch = 10611,
        MatchPatternUnexpectedMatch = 10612,
        TotalTimeTooHighWarning = 10613,
        TotalTimeTooHighError = 10614,
        TotalBytesTooLowWarning = 10615,
        TotalBytesTooLowError = 10616,
        TotalBytesTooHighWarning = 10617,
        TotalBytesTooHighError = 10618,
    };
}
