/*
 * Turns a WebException into an exception that carries the status code, body and headers whenever
 * the server sent a response.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Garbedor.Infra.Shared
{
    public class HttpException : ApplicationException
    {
		internal HttpException(WebException webex) : base(webex.Message, webex)
		{
            // Response is null when no server reply arrived, for example on a timeout.
            // HttpStatusCode then keeps its default value of 0.
            if (webex.Response != null)
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse) webex.Response)
                {
                    this.HttpStatusCode = httpWebResponse.StatusCode;
                    this.Content = HttpEngine.GetResponseText(httpWebResponse);

                    this.Headers = HttpResponse.ParseHeaders(httpWebResponse);
		            httpWebResponse.Close();
	            }
            }
            else
            {
                // Content and Headers are set to empty values so that callers do not need to check
                // for null.
                this.Content = string.Empty;
                this.Headers = new Dictionary<string, string>();
            }

		    // The status and body are also copied into Exception.Data, so code that only sees a
		    // plain Exception can still log them.
		    base.Data.Add("HttpStatusCode", HttpStatusCode);
			base.Data.Add("Content", Content);
		}

        public HttpStatusCode HttpStatusCode { get; private set; }

        public string Content { get; private set; }

        public Dictionary<string, string> Headers { get; private set; }

    }
}
