/*
 * Copies a response's body text and headers when it is constructed, so they stay readable after
 * HttpEngine closes the underlying response.
 */
using System.Collections.Generic;
using System.Net;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Represents a response from a HTTP request.
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="httpWebResponse"></param>
        public HttpResponse(HttpWebResponse httpWebResponse)
        {
            this.Content = HttpEngine.GetResponseText(httpWebResponse);
            this.Headers = ParseHeaders(httpWebResponse);
        }

        /// <summary>
        /// Copies headers by index into a case-sensitive dictionary. If one Add throws, for example
        /// because the key already exists, only that header is skipped and the first value stays.
        /// The outer catch returns whatever was collected.
        /// </summary>
        internal static Dictionary<string, string> ParseHeaders(HttpWebResponse httpWebResponse)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();

            try
            {
                for (int i = 0; i < httpWebResponse.Headers.Count; i++)
                {
                    try
                    {
                        headers.Add(httpWebResponse.Headers.Keys[i], httpWebResponse.Headers[i]);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // The result is never null. It may be empty.
            return headers;
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        public string Content { get; private set; }

        /// <summary>
        /// Gets the response headers.
        /// </summary>
        public Dictionary<string, string> Headers { get; private set; }
    }
}
