/*
 * Turns entered addresses into absolute http or https form and extracts host names, using
 * Uri.IsWellFormedUriString as the test in both methods.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class UriLib
    {
        public static bool ValidateUrl(string url, out string formattedUrl)
        {
            if (url == null)
            {
                url = string.Empty;
            }

            string test;
            if (url.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
            {
                test = url;
            }
            else if (url.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                test = url;
            }
            else
            {
                test = "http://" + url;
            }

            if (Uri.IsWellFormedUriString(test, UriKind.Absolute))
            {
                formattedUrl = test;
                return true;
            }
            else
            {
                // On failure the out value is null, not the input, so callers must use it only
                // when the method returns true.
                formattedUrl = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the host of a well-formed absolute address and the input unchanged otherwise, so
        /// text without a scheme comes back as given.
        /// </summary>
        public static string GetDomainName(string url)
        {
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                Uri uri = new Uri(url);
                return uri.Host;
            }
            else
            {
                return url;
            }
        }
    }
}
