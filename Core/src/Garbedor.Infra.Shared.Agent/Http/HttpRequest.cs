/*
 * Holds the URI, body and optional Basic credentials that HttpEngine reads.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class HttpRequest
    {
        public Uri Uri { get; set; }

        public string PostData { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
