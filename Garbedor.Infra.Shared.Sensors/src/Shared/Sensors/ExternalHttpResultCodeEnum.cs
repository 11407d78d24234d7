/*
 * Result codes an external HTTP probe can report, held in a short to match the sample's
 * ResultCode; 0 means success, and the failures sit in the 13000 range.
 */
namespace Garbedor.Infra.Shared
{
    public enum ExternalHttpResultCodeEnum : short
    {
        OK = 0,

        ExecuteProbeError = 13001,

        ExecuteProbeNoResult = 13002,

        /// <summary>
        /// For the threshold codes the last digit is 1 for bytes low, 2 for bytes high and 3 for
        /// time high; 1x warns and 2x errors.
        /// </summary>
        TotalBytesTooLowWarning = 13011,

        TotalBytesTooHighWarning = 13012,

        TotalTimeTooHighWarning = 13013,

        TotalBytesTooLowError = 13021,

        TotalBytesTooHighError = 13022,

        TotalTimeTooHighError = 13023,

        TcpConnectionTimeout = 13050,

        TcpConnectionError = 13051,

        DnsLookupError = 13052,

        HttpReceiveTimeout = 13053,

        HttpProtocolError = 13054,

        HttpError = 13055,

        HttpPostDataError = 13056,

        PatternMatchNoMatchError = 13057,

        PatternMatchUnexpectedMatchError = 13058,

        PatternMatchNoRecentDateFound = 13059,

        PatternMatchUnexpectedRecentDateFound = 13060
    }
}
