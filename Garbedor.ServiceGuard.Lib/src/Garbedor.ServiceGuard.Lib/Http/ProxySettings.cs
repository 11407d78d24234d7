/*
 * Plain proxy options for HTTP calls: by default no proxy is used, the URL and bypass list are
 * empty, and default credentials are on.
 */
namespace Garbedor.ServiceGuard.Lib.Http
{
    public class ProxySettings
    {
        public bool UseProxy { get; set; }
        public string ProxyUrl { get; set; } = "";
        public bool UseDefaultCredentials { get; set; } = true;
        public bool BypassProxyOnLocal { get; set; }
        public string[] BypassList { get; set; } = [];
    }
}
