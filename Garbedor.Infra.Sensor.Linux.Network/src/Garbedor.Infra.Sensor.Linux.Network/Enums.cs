namespace Garbedor.Infra.Sensor.Linux.Network
{
    /// <summary>
    /// Every value is set explicitly, so reordering members leaves the codes unchanged. Error codes
    /// sit in the 111xx range, with 11109 unassigned, and OK alone is 0. In the summaries, '{0}' is
    /// the measured load or the interface name, and '{1}' is the warning or error level the load
    /// exceeded.
    /// </summary>
    internal enum ResultCode
    {
        /// <summary>OK</summary>
        OK = 0,

        /// <summary>Invalid host (11101)</summary>
        InvalidHost = 11101,

        /// <summary>Hostname lookup error (11102)</summary>
        HostnameLookupError = 11102,

        /// <summary>Connection Error (11103)</summary>
        ConnectionError = 11103,

        /// <summary>Authentication Error (11104)</summary>
        AuthenticationError = 11104,

        /// <summary>Timeout error (11105)</summary>
        TimeoutError = 11105,

        /// <summary>Unexpected empty result (11106) - Command returned empty result (this should not occur and is therefore unknown)</summary>
        UnexpectedEmptyResult = 11106,

        /// <summary>Unknown error (11107)</summary>
        UnknownError = 11107,

        /// <summary>Error ignored</summary>
        ErrorIgnored = 11108,

        /// <summary>Network load '{0}' percentage is higher than warning level '{1}' percentage</summary>
        NetworkLoadTooHighWarning = 11110,

        /// <summary>Network load '{0}' percentage is higher than error level '{1}' percentage</summary>
        NetworkLoadTooHighError = 11111,

        /// <summary>Unknown network interface '{0}'</summary>
        UnknownInterface = 11112
    }

    /// <summary>
    /// DataFeed Enumerator
    /// </summary>
    public enum DataFeed : short
    {
        /// <summary>KBytes Total Per Second</summary>
        BytesTotalPerSecond = 0,

        /// <summary>KBytes Received Per Second</summary>
        BytesReceivedPerSecond = 1,

        /// <summary>KBytes Sent Per Second</summary>
        BytesSentPerSecond = 2,

        /// <summary>Packets Total Per Second</summary>
		PacketsTotalPerSecond = 3,
		
        /// <summary>Packets Received Per Second</summary>
		PacketsReceivedPerSecond = 4,
		
        /// <summary>Packets Sent Per Second</summary>
		PacketsSentPerSecond = 5
    }
}
