/*
 * Sends synchronous JSON HTTP requests with HttpWebRequest and returns an HttpResponse or throws
 * an HttpException. Both public overloads lead to a private one that builds the request, adds
 * Basic credentials and writes PostData as the body for any method except GET. A timeout or
 * keep-alive failure gets one more attempt; any other WebException, or a second failure, becomes
 * an HttpException. GetResponseText is shared with HttpResponse and HttpException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Garbedor.Infra.Shared
{
	/// <summary>
	/// Http Engine
	/// </summary>
	public static class HttpEngine
	{
	    /// <summary>
	    /// Sends HTTP request.
	    /// </summary>
	    /// <param name="httpRequest"></param>
	    /// <param name="method"></param>
	    /// <returns></returns>
	    public static HttpResponse SendRequest(HttpRequest httpRequest, string method)
		{
			// HttpWebRequest.Timeout is in milliseconds, so the default here is 100 seconds.
			return SendRequest(httpRequest, method, 100000);
		}

        /// <summary>
        /// Sends HTTP request.
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="method"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static HttpResponse SendRequest(HttpRequest httpRequest, string method, int timeout)
		{
			// Starting the retry count at 0 allows exactly one retry.
			return SendRequest(httpRequest, method, timeout, 0);
		}

        /// <summary>
        /// Sends HTTP request.
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="method"></param>
        /// <param name="timeout"></param>
        /// <param name="retries"></param>
        /// <exception cref="HttpException"></exception>
        /// <returns></returns>
        private static HttpResponse SendRequest(HttpRequest httpRequest, string method, int timeout, int retries)
		{
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(httpRequest.Uri);
			    httpWebRequest.Method = method;

                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Accept = "application/json";

                // Both values must be non-empty; if either is missing, no Authorization header is
                // sent.
                if (!String.IsNullOrEmpty(httpRequest.UserName) && !String.IsNullOrEmpty(httpRequest.Password))
                {
                    SetBasicAuthentication(httpWebRequest, httpRequest);
                }

				httpWebRequest.Timeout = timeout;

                // Any method other than GET, compared case-insensitively, sends a body, so
                // PostData must not be null here or GetBytes throws an ArgumentNullException that
                // is not wrapped.
                if (String.Compare(method, "GET", StringComparison.OrdinalIgnoreCase) != 0)
				{
                    byte[] buffer = Encoding.UTF8.GetBytes(httpRequest.PostData);
					// ContentLength has to be set before GetRequestStream opens the stream.
					httpWebRequest.ContentLength = buffer.Length;
					using (Stream requestStream = httpWebRequest.GetRequestStream())
					{
						requestStream.Write(buffer, 0, buffer.Length);
						requestStream.Close();
					}
				}

				// GetResponse throws a WebException for 4xx and 5xx statuses, so those end up in
				// the catch block below.
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
				    // The body and headers are copied before the response is disposed.
				    HttpResponse response = new HttpResponse(httpWebResponse);
					httpWebResponse.Close();
					return response;
				}
			}
			catch (WebException webex)
			{
				// Only the first failure can retry. Retries goes from 0 to 1 and the request is
				// rebuilt and its body re-sent, so there are at most two attempts.
				if (retries < 1 && AllowRetry(httpRequest, webex, method))
				{
				    retries += 1;
				    return SendRequest(httpRequest, method, timeout, retries);
				}
			    throw new HttpException(webex);
			}
		}

	    /// <summary>
	    /// Returns whether or not to allow retry.
	    /// </summary>
	    /// <param name="httpRequest"></param>
	    /// <param name="webex"></param>
	    /// <param name="method"></param>
	    /// <returns></returns>
	    private static bool AllowRetry(HttpRequest httpRequest, WebException webex, string method)
		{
			// Only Timeout and KeepAliveFailure count as retryable. Protocol errors, such as a 500
			// status, fail at once.
			if (webex.Status == WebExceptionStatus.Timeout)
			{
				Console.WriteLine("Timeout -> Retry {0}-{1}", httpRequest.Uri, method);
				return true;
			}

			if (webex.Status == WebExceptionStatus.KeepAliveFailure)
			{
				Console.WriteLine("KeepAliveFailure -> Retry {0}-{1}", httpRequest.Uri, method);
				return true;
			}

			return false;
		}

	    /// <summary>
	    /// Gets the response text.
	    /// </summary>
	    /// <param name="httpWebResponse"></param>
	    /// <returns></returns>
	    internal static string GetResponseText(HttpWebResponse httpWebResponse)
		{
            // The caller keeps ownership of the response. Only the stream and reader are closed
            // here.
            Stream responseStream = httpWebResponse.GetResponseStream();
			var reader = new StreamReader(responseStream);
			string response = reader.ReadToEnd();
			reader.Close();
			responseStream.Close();

			return response;
		}

        /// <summary>
        /// Sets basic authentication.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="httpRequest"></param>
        private static void SetBasicAuthentication(WebRequest request, HttpRequest httpRequest)
	    {
	        // The Basic scheme is Base64 of UTF-8 "user:password". For example, "a:b" gives the
	        // bytes 61 3A 62, which encode to "YTpi".
	        string credentials = String.Format("{0}:{1}", httpRequest.UserName, httpRequest.Password);
	        request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
	    }
    }
}
