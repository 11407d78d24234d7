/*
 * Holds the outcome of one HTTP check: status, response details and timings. Properties with
 * internal setters can only be filled inside this assembly, while Success, ResultCode,
 * ResultMessage, TotalTime and TotalBytes stay writable by any caller.
 */
using System.Net;

namespace Garbedor.Infra.SensorHelper
{
  public class HttpRequestResult
  {
    public bool Success { get; set; }
    public HttpRequestResultCode ResultCode { get; set; }
    public HttpStatusCode HttpStatusCode { get; internal set; }
    public string ResultMessage { get; set; }
    public int ErrorCode { get; internal set; }
    public string ResponseHeaders { get; internal set; }
    public int ResponseContentLength { get; internal set; }
    public string ResponseBody { get; internal set; }
    public int? TotalTime { get; set; }
    public int? ResolveTime { get; internal set; }
    public int? ConnectionTime { get; internal set; }
    public int? DownloadTime { get; internal set; }
    public int? TotalBytes { get; set; }
    public IPAddress ResolvedIpAddress { get; internal set; }
  }
}
