/*
 * Numeric outcomes of a sample run, stored as a short in sensor state and turned into log messages
 * by the server class.
 */
namespace Garbedor.Infra.Sensor.XPath
{
    enum ResultCode
    {
        OK = 0,
        HttpRequestError = 10701,
        XPathQueryEmptyContent = 10702,
        XPathException = 10703,
        ValueTooLowError = 10720,
        ValueTooHighError = 10721,
        ValueTooLowWarning = 10722,
        ValueTooHighWarning = 10723,
    }
}
