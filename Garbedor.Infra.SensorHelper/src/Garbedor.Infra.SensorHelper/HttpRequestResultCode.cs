/*
 * Outcome codes for an HTTP request check: 0 for success, then lookup, transport and read
 * failures, and finally the two pattern-match results.
 */
namespace Garbedor.Infra.SensorHelper
{
    public enum HttpRequestResultCode
    {
        OK = 0,
        InvalidURI = 1,
        HostnameLookupError = 2,
        Timeout = 3,
        HttpProtocolError = 4,
        HttpException = 5,
        HttpConnectionError = 6,
        ReadCanceled = 7,
        ReadException = 8,
        MatchPatternNoMatch = 9,
        MatchPatternUnexpectedMatch = 10
    }
}
