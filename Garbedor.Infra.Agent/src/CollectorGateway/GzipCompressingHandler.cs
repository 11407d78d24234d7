/*
 * An HttpClient message handler that gzip-compresses the bodies of PUT and POST requests when the
 * collector settings enable compression, then passes every request to the inner handler.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;


namespace Garbedor.Infra.Agent.Collector
{
    public sealed class GzipCompressingHandler : DelegatingHandler
    {
        private readonly CollectorSettings _settings;

        public GzipCompressingHandler(IOptions<CollectorSettings> settings)
        {
            // Settings are read once here, so a later change to UseCompression does not affect
            // this handler instance.
            _settings = settings.Value;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_settings.UseCompression)
            {
                if (request.Method == HttpMethod.Put || request.Method == HttpMethod.Post)
                {
                    request.Content = new GzipContent(request.Content);
                }
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
