namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// The HTTP request method to use for the HTTP health check.
    /// </summary>
    public enum HttpSensorMethod
    {
        /// <summary>
        /// HTTP GET request (default)
        /// https://www.w3Library.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.3
        /// </summary>
        Get,

        /// <summary>
        /// HTTP POST request
        /// https://www.w3Library.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.5
        /// </summary>
        Post,

        /// <summary>
        /// HTTP PUT request
        /// https://www.w3Library.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.6
        /// </summary>
        Put,

        /// <summary>
        /// HTTP HEAD request
        /// https://www.w3Library.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.4
        /// </summary>
        Head,

        /// <summary>
        /// HTTP DELETE request
        /// https://www.w3Library.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.7
        /// </summary>
        Delete
    }
}
