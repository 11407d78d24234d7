/*
 * Primary HTTP handler for collector traffic, configured once from CollectorSettings when it is
 * built: it turns on gzip and deflate decompression when UseCompression is set, and installs a
 * WebProxy when proxy use is enabled.
 */
using Microsoft.Extensions.Options;
using System.Net;
using Garbedor.ServiceGuard.Lib.Http;

namespace Garbedor.Infra.Agent.Collector;

public class CollectorClientHandler : HttpClientHandler
{
    private readonly CollectorSettings _settings;

    public CollectorClientHandler(IOptions<CollectorSettings> settings)
    {
        _settings = settings.Value;

        if (_settings.UseCompression)
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        ConfigureProxy();
    }

    /// <summary>
    /// Set proxy settings if needed.
    /// </summary>
    private void ConfigureProxy()
    {
        if (_settings.Proxy.UseProxy)
        {
            // new Uri throws if ProxyUrl is not an absolute URI, which makes the handler's
            // construction fail.
            Proxy = new WebProxy(new Uri(_settings.Proxy.ProxyUrl), _settings.Proxy.BypassProxyOnLocal, _settings.Proxy.BypassList)
            {
                UseDefaultCredentials = _settings.Proxy.UseDefaultCredentials
            };
        }
    }

}
