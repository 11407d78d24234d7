/*
 * Builds a display string from a host name and its resolved address.
 */
namespace Garbedor.Infra.SensorHelper
{
    public static class Utils
    {
        public static string GetFriendlyIPDetails(string host, string ipAddressResolved)
        {
            string deviceAddress = string.Empty;
            
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(ipAddressResolved))
            {
                if (host == ipAddressResolved)
                {
                    deviceAddress = host;
                }
                else
                {
                    deviceAddress = host + " [" + ipAddressResolved + "]";
                }
            }
            else if (!string.IsNullOrEmpty(ipAddressResolved))
            {
                deviceAddress = ipAddressResolved;
            }
            else if (!string.IsNullOrEmpty(host))
            {
                deviceAddress = host;
            }

            return deviceAddress;
        }
    }
}
