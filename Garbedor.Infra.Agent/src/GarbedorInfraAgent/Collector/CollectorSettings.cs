/*
 * Options bound for the collector connection: base URL, timeout in seconds, proxy settings and
 * compression, each with a default used when configuration omits it.
 */
using Garbedor.ServiceGuard.Lib.Http;

namespace Garbedor.Infra.Agent.Collector;

public class CollectorSettings
{
    public string CollectorUrl { get; set; } = "https://collector.example";
    public int Timeout { get; set; } = 30;
    public ProxySettings Proxy { get; set; } = new ProxySettings();
    public bool UseCompression { get; set; } = true;
}
