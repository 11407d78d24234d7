/*
 * Runs one HTTP probe and records its timings and outcome in an HttpRequestResult. ExecuteRequest
 * runs three steps in order. It resolves the URL's host through DnsLookup, opens and closes a
 * plain TCP connection to that address to time the connect, and then sends the request with a
 * cached HttpClient and reads the body in chunks. Every step writes into the same result object
 * and signals failure by throwing this namespace's HttpRequestException, which ExecuteRequest
 * turns into result fields. The HttpClient is built on first use from the configuration properties
 * and kept until a timeout or error disposes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garbedor.ServiceGuard.Lib;

namespace Garbedor.Infra.SensorHelper
{
    public class HttpRequest
    {
        /// <summary>
        /// Each step reparses this URL; an unparsable one fails as InvalidURI in the DNS step.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Built on first use in PerformHttpRequest and reused. DisposeHttpClient clears it, so the
        /// next call rebuilds it with the current property values.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Shared by PerformTest and the TcpConnected callback. The callback stops it, so its
        /// elapsed time is the connect duration, not the polling time.
        /// </summary>
        private Stopwatch _tcpStopWatch;
        /// <summary>
        /// Set by TcpConnected when the connect attempt completes, whether it succeeded or failed;
        /// PerformTest polls it.
        /// </summary>
        private readonly Lock<bool> _isConnected = new Lock<bool>(false);
        private const int ChunkSize = 4096;


        public HttpMethod HttpMethod { get; set; }
        /// <summary>
        /// In milliseconds. It limits the TCP connect wait and becomes HttpClient.Timeout; plus 10
        /// seconds, it also bounds the wait for response headers.
        /// </summary>
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AuthenticationType { get; set; }
        /// <summary>
        /// Sent as the body only for POST and PUT.
        /// </summary>
        public string PostData { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> HttpRequestHeaders { get; set; }
        public bool AllowAutoRedirect { get; set; }


        /// <summary>
        /// Defaults are GET, a 20000 ms timeout and following redirects.
        /// </summary>
        public HttpRequest(string url)
        {
            _url = url;
            this.HttpMethod = HttpMethod.Get;
            this.Timeout = 20000;
            this.AllowAutoRedirect = true;
        }

        /// <summary>
        /// The order matters because the connect test uses the address stored by the DNS step. The
        /// request itself goes to the URL, so HttpClient resolves the name on its own. Failures
        /// never escape: this namespace's HttpRequestException keeps its codes, and any other
        /// exception becomes HttpException with error code 1. Fields set by earlier steps stay in
        /// the returned result.
        /// </summary>
        public HttpRequestResult ExecuteRequest()
        {
            var result = new HttpRequestResult();
            try
            {
                result = PerformDnsLookup(_url, result);
                result = PerformConnectTest(_url, result);
                result = PerformHttpRequest(_url, result);
                // ResolveTime and DownloadTime are nullable, so the total is null when either is
                // missing, for example when the body read returned early.
                result.TotalTime = result.DownloadTime + result.ConnectionTime + result.ResolveTime;
                return result;
            }
            catch (HttpRequestException httpRequestException)
            {
                result.Success = false;
                result.ResultCode = httpRequestException.ResultCode;
                result.ResultMessage = httpRequestException.Message;
                result.ErrorCode = httpRequestException.ErrorCode;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ResultCode = HttpRequestResultCode.HttpException;
                result.ResultMessage = ex.Message;
                result.ErrorCode = 1;
                return result;
            }
        }

        /// <summary>
        /// Stores the resolved address and the resolve time. An IP literal in the URL gives a time
        /// of 0, and a failed lookup throws HostnameLookupError with the DnsLookup error code.
        /// </summary>
        private HttpRequestResult PerformDnsLookup(string url, HttpRequestResult result)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri requestUri))
            {
                throw new HttpRequestException("", HttpRequestResultCode.InvalidURI);
            }

            // DnsSafeHost drops the brackets from IPv6 literals, so the lookup can parse them as
            // addresses.
            if (!DnsLookup.TryLookupHostname(requestUri.DnsSafeHost, out IPAddress resolvedAddress, out int errorCode, out int? resolveTime))
            {
                throw new HttpRequestException(requestUri.DnsSafeHost, HttpRequestResultCode.HostnameLookupError, errorCode);
            }
            if (resolvedAddress == null)
            {
                throw new HttpRequestException(requestUri.DnsSafeHost, HttpRequestResultCode.HostnameLookupError, errorCode);
            }

            result.ResolveTime = resolveTime;
            result.ResolvedIpAddress = resolvedAddress;
            return result;
        }

        private HttpRequestResult PerformConnectTest(string url, HttpRequestResult result)
        {
            _tcpStopWatch = new Stopwatch();

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri requestUri))
            {
                throw new HttpRequestException("", HttpRequestResultCode.InvalidURI);
            }

            var defaultPort = requestUri.Scheme.ToLower() == "https" ? 443 : 80;
            // Uri reports -1 for schemes without a known default port, and those use 80.
            var configuredPort = requestUri.Port == -1 ? defaultPort : requestUri.Port;

            try
            {
                result.ConnectionTime = PerformTest(result.ResolvedIpAddress, configuredPort);
            }
            catch (HttpRequestException)
            {
                if (defaultPort != configuredPort)
                {
                    // When an alternative port does not work some sites will try using the normal HTTP/HTTPS port
                    result.ConnectionTime = PerformTest(result.ResolvedIpAddress, defaultPort);
                }
                else
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Starts an asynchronous connect and polls the flag every 100 ms until Timeout
        /// milliseconds pass. On success it returns the stopwatch time in ms. It throws Timeout if
        /// the callback never ran, and HttpConnectionError for socket errors or a connect that
        /// completed without connecting. The client is closed in every case, so this only measures
        /// reachability.
        /// </summary>
        private int PerformTest(IPAddress address, int port)
        {
            int connectionTime;
            // The socket uses the address's family, so an IPv6 address gets an IPv6 socket.
            using (var tcpClient = new TcpClient(address.AddressFamily))
            {
                try
                {
                    // Both the flag and the stopwatch are reused when PerformConnectTest retries
                    // on the default port, so they start fresh here.
                    _isConnected.Set(false);
                    _tcpStopWatch.Reset();
                    _tcpStopWatch.Start();
                    var result = tcpClient.BeginConnect(address, port, TcpConnected, tcpClient);
                    while (_tcpStopWatch.Elapsed.TotalMilliseconds < Timeout)
                    {
                        Thread.Sleep(100);
                        if (_isConnected.Get()) { break; }
                    }

                    // Closing the client aborts the pending connect. Any exception from EndConnect
                    // is ignored because the timeout is what gets reported.
                    if (!_isConnected.Get())
                    {
                        connectionTime = -1;
                        tcpClient.Close();
                        try { tcpClient.EndConnect(result); } catch (Exception) { }
                        throw new HttpRequestException("Creating a connection timed out", HttpRequestResultCode.Timeout);
                    }
                }
                catch (SocketException ex)
                {
                    throw new HttpRequestException(ex.Message, HttpRequestResultCode.HttpConnectionError, ex.ErrorCode);
                }

                // The callback also fires when the connect fails, so Connected decides success,
                // not the flag.
                if (tcpClient.Connected)
                {
                    connectionTime = (int)_tcpStopWatch.ElapsedMilliseconds;
                    tcpClient.Close();
                }
                else
                {
                    throw new HttpRequestException("Unable to connect to host", HttpRequestResultCode.HttpConnectionError);
                }

                return connectionTime;
            }
        }

        /// <summary>
        /// BeginConnect's completion callback; it only stops the timer and raises the flag.
        /// </summary>
        private void TcpConnected(IAsyncResult iar)
        {
            _tcpStopWatch.Stop();
            _isConnected.Set(true);
        }

        /// <summary>
        /// Sends the request and fills in status, headers, body, byte counts and download time. The
        /// client is read from the properties only when it is created. Later property changes apply
        /// only after DisposeHttpClient has cleared it.
        /// </summary>
        private HttpRequestResult PerformHttpRequest(string url, HttpRequestResult result)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri requestUri))
            {
                throw new HttpRequestException("", HttpRequestResultCode.InvalidURI);
            }

            if (_httpClient == null)
            {
                // These ServicePointManager settings apply to the whole process, not just this
                // client.
                ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                ServicePointManager.ReusePort = true;

                var handler = CreateHttpClientHandler(requestUri, Username, Password, AuthenticationType, AllowAutoRedirect);
                this._httpClient = CreateHttpClient(handler, requestUri, Timeout, UserAgent, HttpRequestHeaders);
            }

            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod, requestUri))
            {
                if (HttpMethod == HttpMethod.Post || HttpMethod == HttpMethod.Put)
                {
                    // POST and PUT send PostData as text, with an optional Content-Type and
                    // chunked transfer encoding.
                    var httpContent = new StringContent(PostData);
                    if (!string.IsNullOrEmpty(ContentType)) { httpContent.Headers.ContentType = new MediaTypeHeaderValue(ContentType); }

                    httpRequestMessage.Content = httpContent;
                    httpRequestMessage.Headers.TransferEncodingChunked = true; // to override the default value of false for Transfer-Encoding header
                }

                // With ResponseHeadersRead the task finishes once the headers arrive;
                // ProcessReadAsStreamAsync streams the body later.
                var task = this._httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);
                bool completed;

                try
                {
                    // The extra 10 s lets HttpClient.Timeout fire first; with the default 20000 ms
                    // the wait gives up after 30000 ms. A client timeout shows up as a
                    // TaskCanceledException inside the AggregateException and maps to Timeout.
                    // Every failure here disposes the client, so the next call starts fresh.
                    completed = task.Wait(TimeSpan.FromMilliseconds(Timeout + 10000));
                }
                catch (OperationCanceledException)
                {
                    DisposeHttpClient();
                    throw new HttpRequestException("Getting response headers timed out.", HttpRequestResultCode.Timeout);
                }
                catch (AggregateException ex)
                {
                    DisposeHttpClient();
                    if (ex.InnerExceptions.Any(e => e is TaskCanceledException))
                    {
                        throw new HttpRequestException("Getting response headers timed out.", HttpRequestResultCode.Timeout);
                    }
                    throw new HttpRequestException(ex.InnerExceptions.Any() ? ex.InnerExceptions.First().Message : ex.Message, HttpRequestResultCode.HttpException);
                }

                if (completed)
                {
                    this.ProcessSendAsyncResult(result, task);
                }
                else
                {
                    DisposeHttpClient();
                    throw new HttpRequestException("Unable to complete http request.", HttpRequestResultCode.Timeout);
                }

                // Counts the UTF-8 bytes of the header text built in ProcessSendAsyncResult,
                // including its newlines, plus the body bytes read.
                result.TotalBytes = new UTF8Encoding().GetBytes(result.ResponseHeaders ?? string.Empty).Length + result.ResponseContentLength;

                return result;
            }
        }

        /// <summary>
        /// Copies the outcome of the send task into the result. A fault holding the system
        /// HttpRequestException with an inner WebException gets its result code from the web
        /// status. Any other fault is rethrown for ExecuteRequest to report.
        /// </summary>
        private void ProcessSendAsyncResult(HttpRequestResult result, Task<HttpResponseMessage> task)
        {
            if (task.IsCanceled)
            {
                result.ResultCode = HttpRequestResultCode.HttpConnectionError;
                return;
            }

            if (task.IsFaulted)
            {
                if (task.Exception != null && task.Exception.InnerException is System.Net.Http.HttpRequestException)
                {
                    // The full System.Net.Http name is spelled out because HttpRequestException
                    // alone means this namespace's class.
                    var httpRequestException = (System.Net.Http.HttpRequestException)task.Exception.InnerException;
                    if (httpRequestException.InnerException is WebException)
                    {
                        var webEx = (WebException)httpRequestException.InnerException;
                        switch (webEx.Status)
                        {
                            case WebExceptionStatus.NameResolutionFailure:
                                result.ResultCode = HttpRequestResultCode.HostnameLookupError;
                                result.ErrorCode = 901;
                                result.ResultMessage = webEx.Message;
                                break;
                            case WebExceptionStatus.Timeout:
                                result.ResultCode = HttpRequestResultCode.Timeout;
                                result.ResultMessage = webEx.Message;
                                DisposeHttpClient();
                                break;
                            case WebExceptionStatus.ProtocolError:
                                result.ResultCode = HttpRequestResultCode.HttpProtocolError;
                                // For ProtocolError, the status code and description come from the
                                // error response.
                                result.HttpStatusCode = ((HttpWebResponse)webEx.Response).StatusCode;
                                result.ResultMessage = ((HttpWebResponse)webEx.Response).StatusDescription;
                                break;
                            default:
                                result.ResultCode = HttpRequestResultCode.HttpException;
                                result.ResultMessage = webEx.Message;
                                break;
                        }
                    }
                }
                else
                {
                    throw task.Exception ?? new Exception("Unknown error");
                }
                return;
            }

            using (var response = task.Result)
            {
                result.HttpStatusCode = response.StatusCode;
                result.ResultMessage = response.ReasonPhrase;
                // Each header is written as Key:FirstValue on its own line, response headers first
                // and content headers after. Any further values of a header are dropped.
                if (response.Headers != null || response.Content.Headers != null)
                {
                    var sb = new StringBuilder();
                    response.Headers?.ToList().ForEach(x => sb.Append(x.Key + ":" + x.Value.First() + Environment.NewLine));
                    response.Content.Headers?.ToList().ForEach(x => sb.Append(x.Key + ":" + x.Value.First() + Environment.NewLine));
                    result.ResponseHeaders = sb.ToString();
                }
                // Only 2xx statuses count as success, whatever happens while reading the body.
                result.Success = response.IsSuccessStatusCode;

                var readTask = response.Content.ReadAsStreamAsync();
                // The stream task is waited without a limit; per-chunk limits apply once reading
                // starts.
                readTask.Wait();
                ProcessReadAsStreamAsync(result, readTask);
            }
        }

        /// <summary>
        /// Reads the whole body and sets ResponseBody, ResponseContentLength and DownloadTime. The
        /// stopwatch starts only after the headers arrived and the stream was obtained, so
        /// DownloadTime covers just the body transfer. A canceled or faulted stream task sets a
        /// result code and returns with no body or download time.
        /// </summary>
        private static void ProcessReadAsStreamAsync(HttpRequestResult result, Task<System.IO.Stream> readTask)
        {
            // It's quick to use Stopwatch, not in getwebrequest function because we want to time is after the request has been prepared
            var downloadStopwatch = new Stopwatch();
            downloadStopwatch.Start();

            if (readTask.IsCanceled)
            {
                result.ResultCode = HttpRequestResultCode.ReadCanceled;
                return;
            }

            if (readTask.IsFaulted)
            {
                if (readTask.Exception.InnerException != null)
                {
                    result.ResultCode = HttpRequestResultCode.ReadException;
                    result.ResultMessage = readTask.Exception.InnerException.Message;
                }

                return;
            }

            using (var responseStream = readTask.Result)
            {
                var stringBuilder = new StringBuilder();

                using (var reader = new System.IO.StreamReader(responseStream))
                {
                    // The reader is never used to read, so CurrentEncoding is its default UTF-8,
                    // which the manual decoding below uses.
                    var encoding = reader.CurrentEncoding;
                    // One decoder serves the whole body, so a multi-byte character split across
                    // two chunks still decodes correctly.
                    var decoder = encoding.GetDecoder();
                    var binaryBuffer = new byte[ChunkSize];
                    // Sized for the most characters 4096 bytes can decode to, so a full chunk
                    // always fits.
                    var charBuffer = new char[encoding.GetMaxCharCount(ChunkSize)];
                    int totalBytesRead = 0;

                    int bytesRead;
                    // Reads until a read returns 0 bytes. That last pass calls GetChars with flush
                    // set, which emits any bytes the decoder held back.
                    do
                    {
                        var success = false;
                        var readAsync = responseStream.ReadAsync(binaryBuffer, 0 /* offset */, binaryBuffer.Length);
                        try
                        {
                            // Each chunk gets its own 30-second limit, separate from Timeout, so a
                            // slow but steady body can take longer overall.
                            success = readAsync.Wait(TimeSpan.FromSeconds(30));
                        }
                        catch (OperationCanceledException)
                        {
                            throw new HttpRequestException("Reading content data was cancelled", HttpRequestResultCode.ReadCanceled);
                        }
                        catch (AggregateException ex)
                        {
                            if (ex.InnerExceptions.Any(e => e is TaskCanceledException))
                            {
                                throw new HttpRequestException("Reading content data was cancelled", HttpRequestResultCode.ReadCanceled);
                            }
                            throw new HttpRequestException(ex.InnerExceptions.Any() ? ex.InnerExceptions.First().Message : ex.Message, HttpRequestResultCode.ReadException);
                        }
                        if (readAsync.IsCanceled)
                        {
                            throw new HttpRequestException("Reading content data was cancelled", HttpRequestResultCode.ReadCanceled);
                        }
                        if (readAsync.IsFaulted)
                        {
                            throw new HttpRequestException(readAsync.Exception.InnerExceptions.Any() ? readAsync.Exception.InnerExceptions.First().Message : readAsync.Exception.Message, HttpRequestResultCode.ReadException);
                        }
                        // On a timed-out read, the stream is closed before Timeout is reported.
                        if (!success)
                        {
                            responseStream.Close();
                            throw new HttpRequestException("Reading content data timed out", HttpRequestResultCode.Timeout);
                        }

                        // Read the string.
                        bytesRead = readAsync.Result;
                        // Continue reading the remaining bytes via encoding definition.
                        var charsDecoded = decoder.GetChars(binaryBuffer, 0 /* offset */, bytesRead, charBuffer, 0, bytesRead == 0);
                        stringBuilder.Append(charBuffer, 0, charsDecoded);
                        // Counts the bytes as the handler delivers them, which is after gzip or
                        // deflate decompression.
                        totalBytesRead += bytesRead;
                    } while (bytesRead > 0);

                    result.ResponseBody = stringBuilder.ToString();
                    result.ResponseContentLength = totalBytesRead;
                }
            }

            downloadStopwatch.Stop();
            result.DownloadTime = (int?)downloadStopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Builds a new handler with its own cookie container, gzip and deflate decompression, and
        /// the redirect setting. Https URLs are limited to TLS 1.0, 1.1 and 1.2.
        /// </summary>
        private static HttpClientHandler CreateHttpClientHandler(Uri requestUri, string username, string password, string authenticationType, bool allowAutoRedirect)
        {
            var clientHandler = new HttpClientHandler();
            clientHandler.CookieContainer = new CookieContainer();
            clientHandler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            clientHandler.AllowAutoRedirect = allowAutoRedirect;

            if (requestUri.Scheme.ToLower() == "https")
            {
                clientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            }

            SetCredentials(clientHandler, requestUri, username, password, authenticationType);

            return clientHandler;
        }

        /// <summary>
        /// BaseAddress is the request URI and Timeout is the configured number of milliseconds;
        /// headers are set by HttpRequestHelper.
        /// </summary>
        private static HttpClient CreateHttpClient(HttpClientHandler clientHandler, Uri requestUri, int timeoutHttp, string userAgent, Dictionary<string, string> httpRequestHeaders)
        {
            var httpClient = new HttpClient(clientHandler)
            {
                BaseAddress = requestUri,
                Timeout = TimeSpan.FromMilliseconds(timeoutHttp)
            };

            HttpRequestHelper.SetHttpHeaders(httpClient, userAgent, httpRequestHeaders);

            return httpClient;
        }

        /// <summary>
        /// Cancels anything in flight, disposes the client and clears the field so
        /// PerformHttpRequest builds a new one. It does nothing when no client exists.
        /// </summary>
        private void DisposeHttpClient()
        {
            if (this._httpClient == null)
            {
                return;
            }

            _httpClient.CancelPendingRequests();
            _httpClient.Dispose();
            this._httpClient = null;
        }

        private static void SetCredentials(HttpClientHandler clientHandler, Uri requestUri, string username, string password, string authenticationType)
        {
            if (!string.IsNullOrEmpty(username))
            {
                var authTypeWasEmpty = false;
                if (string.IsNullOrEmpty(authenticationType))
                {
                    authenticationType = "Basic";
                    authTypeWasEmpty = true;
                }
                var domain = "";

                if (username.Contains("\\"))
                {
                    if (authTypeWasEmpty)
                    {
                        authenticationType = "NTLM";
                    }


                    var userData = username.Split(new[] { "\\" }, StringSplitOptions.None);
                    if (userData.Length == 2)
                    {
                        domain = userData[0];
                        username = userData[1];
                    }
                }

                NetworkCredential credential;
                if (!string.IsNullOrEmpty(domain))
                {
                    credential = new NetworkCredential(username, password, domain);
                }
                else
                {
                    credential = new NetworkCredential(username, password);
                }

                var credentials = new CredentialCache();
                credentials.Add(requestUri, authenticationType, credential);

                clientHandler.Credentials = credentials;
            }
        }

        /// <summary>
        /// Maps a method name to HttpMethod without regard to case. A null or blank name gives GET.
        /// Any name other than GET, PUT, POST, HEAD, DELETE or TRACE throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static HttpMethod GetHttpMethod(string methodname)
        {
            var method = HttpMethod.Get;
            if (string.IsNullOrWhiteSpace(methodname) == false)
            {
                switch (methodname.ToUpper())
                {
                    case "GET":
                        {
                            method = HttpMethod.Get;
                            break;
                        }
                    case "PUT":
                        {
                            method = HttpMethod.Put;
                            break;
                        }
                    case "POST":
                        {
                            method = HttpMethod.Post;
                            break;
                        }
                    case "HEAD":
                        {
                            method = HttpMethod.Head;
                            break;
                        }
                    case "DELETE":
                        {
                            method = HttpMethod.Delete;
                            break;
                        }
                    case "TRACE":
                        {
                            method = HttpMethod.Trace;
                            break;
                        }
                    default:
                        {
                            throw new ArgumentOutOfRangeException("Unknown method: " + methodname);
                        }
                }
            }
            return method;
        }
    }
}
