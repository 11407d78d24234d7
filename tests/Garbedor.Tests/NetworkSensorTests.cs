/*
 * Runs each network sensor for exactly one sample period against endpoints the tests start
 * themselves on loopback. These are a small HTTP/1.1 server over a raw TcpListener, a plain TCP
 * listener, a UDP echo socket, and a port taken free and left closed. Run calls the sensor through
 * dynamic binding, so one helper serves every sensor class. Each test compares the status text,
 * the snapshot of that single sample and the closed period's result. Level cases set warning and
 * error thresholds that one sample must cross. The External HTTP test feeds a hand-built result
 * through JSON into the server class's log, feed and status methods.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Garbedor.Infra.Shared;
using Garbedor.Shared.Messaging;
using Xunit;
using ConnectS = Garbedor.Infra.Sensor.Connect;
using ExtHttp = Garbedor.Infra.Sensor.External.Http;
using HttpS = Garbedor.Infra.Sensor.HTTP;
using PingS = Garbedor.Infra.Sensor.Ping;
using XPathS = Garbedor.Infra.Sensor.XPath;

namespace Garbedor.Tests
{
    /// <summary>
    /// The network sensors (Ping, HTTP, Connect, XPath) driven through their agent-side classes as the
    /// agent's SensorWrapper calls them (Load, SetSubPeriod, MakeSample, CloseSamplePeriod) against listeners started
    /// here on 127.0.0.1; the External HTTP server class rendering a result the collector would hold.
    /// Result codes are the sensors' (internal) ResultCode enums.
    /// </summary>
    [Collection("AgentConsole")]
    public class NetworkSensorTests
    {
        /// <summary>
        /// The .invalid top-level domain is reserved and never resolves, so lookups fail the same
        /// way on any network.
        /// </summary>
        private const string Unresolvable = "nosuchhost.invalid";

        /// <summary>
        /// LocalHttpServer serves these constants, and tests compare sizes and values against them.
        /// Changing them changes the expected lengths and the 42.5 that XPath reads.
        /// </summary>
        private const string Page = "<html><body>hello garbedor</body></html>";
        private const string Xml = "<?xml version=\"1.0\"?><status><cpu load=\"42.5\"/><name>web01</name></status>";

        /// <summary>
        /// Binding port 0 lets the OS choose a free port. Stopping the probe leaves nothing
        /// listening there, so a connect to it is refused instead of timing out.
        /// </summary>
        private static int FreeTcpPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>HTTP/1.1 on 127.0.0.1:{free port}: /page, /slow (the body 700 ms after the headers), /data.xml; else 404.</summary>
        private sealed class LocalHttpServer : IDisposable
        {
            /// <summary>
            /// Route table keyed by request path, holding the status, the body, and the delay in ms
            /// between headers and body.
            /// </summary>
            private static readonly Dictionary<string, (int Status, string Body, int DelayMs)> Routes = new()
            {
                ["/page"] = (200, Page, 0), ["/slow"] = (200, Page, 700), ["/data.xml"] = (200, Xml, 0)
            };
            /// <summary>
            /// Port 0 lets the OS assign the port, which Url reads back from the listener.
            /// </summary>
            private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

            public LocalHttpServer()
            {
                _listener.Start();
                // The accept loop runs in the background until Dispose stops the listener; the
                // pending accept then throws and the loop returns. Each connection is served on
                // its own task, so a slow response never holds up the next request.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                        _ = Task.Run(() => Serve(client));
                    }
                });
            }

            /// <summary>
            /// Builds a URL on loopback with the assigned port, so tests never hard-code one.
            /// </summary>
            public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}";

            /// <summary>
            /// An IOException from a client that has already gone away ends the exchange quietly.
            /// The using block closes the connection after the single response.
            /// </summary>
            private static async Task Serve(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        var request = new StringBuilder();
                        var buffer = new byte[4096];
                        // Reads until the blank line that ends the headers; any request body is
                        // left unread.
                        while (!request.ToString().Contains("\r\n\r\n"))
                        {
                            int n = await stream.ReadAsync(buffer);
                            if (n == 0) return; // the sensors' connect test opens and closes a connection first
                            request.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        }
                        // The request line is METHOD PATH VERSION, so the second space-separated
                        // token is the path. Unknown paths get 404 with a short body.
                        var (status, body, delay) = Routes.TryGetValue(request.ToString().Split(' ')[1], out var route) ? route : (404, "not here", 0);
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        // Every route is labelled text/xml, which the header-scope pattern case
                        // matches. Connection: close tells the client no second request will be
                        // served.
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
                            $"Content-Type: text/xml\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                        // Headers are flushed before the delay, so the client has them and then
                        // waits for the body. For /slow, that 700 ms wait lands in the download
                        // time.
                        await stream.FlushAsync();
                        await Task.Delay(delay);
                        await stream.WriteAsync(content);
                    }
                    catch (IOException) { }
                }
            }

            public void Dispose() => _listener.Stop();
        }

        /// <summary>One sample period as SensorWrapper drives a plug-in: Load, SetSubPeriod, MakeSample, CloseSamplePeriod.</summary>
        private static (string Status, TSnapshot Snapshot, TResult Result) Run<TSnapshot, TResult>(dynamic sensor, object definition, string address)
        {
            // Casting the definition to dynamic makes Load bind to the overload for its runtime
            // type. The second argument is passed as null.
            sensor.Load((dynamic)definition, null, address);
            // Sub-period 1 is the key under which results are later read from
            // StoragePeriodResults.
            sensor.SetSubPeriod(1);
            // Only one sample is taken, so every average, minimum and maximum in the closed result
            // equals that sample.
            sensor.MakeSample(out string status, out TSnapshot snapshot, TimeSpan.Zero);
            // CloseSamplePeriod returns through dynamic, so the cast names the sensor's own result
            // type.
            return (status, snapshot, (TResult)sensor.CloseSamplePeriod());
        }

        // ---------------------------------------------------------------- Ping

        private static (string Status, PingS.SensorSnapshot Snapshot, PingS.SensorResult Result) RunPing(PingS.PingSensorDefinition definition, string address) =>
            Run<PingS.SensorSnapshot, PingS.SensorResult>(new PingS.PingSensor(), definition, address);

        [Fact]
        public void Ping_of_loopback_answers_every_packet()
        {
            // A default definition sends three pings, as the counts below show. Loopback loses
            // none, so the loss is 0 % and the minimum roundtrip lies between 0 and the maximum.
            var run = RunPing(new PingS.PingSensorDefinition(), "127.0.0.1");

            Assert.Equal(("OK", (short)0, "127.0.0.1"), (run.Status, run.Snapshot.ResultCode, run.Snapshot.IPAddressResolved));
            Assert.Equal((3, 3, 0, 0), (run.Snapshot.PacketsSent, run.Snapshot.PacketsReceived, run.Snapshot.PacketsLost, run.Snapshot.PacketLossPercentage));
            Assert.InRange(run.Snapshot.RoundtripMin, 0, run.Snapshot.RoundtripMax);
            // PacketLossPercentage is nullable; a null would become -1 here and fail the compare,
            // so this also checks that it was set.
            Assert.Equal((0, 3, 3, 0), (run.Result.ResultCode, run.Result.PacketsSent, run.Result.PacketsReceived, run.Result.PacketLossPercentage ?? -1));
            Assert.NotNull(run.Result.RoundtripAvg);
            Assert.Equal(0, run.Result.StoragePeriodResults[1].PacketLossPercentage);
        }

        [Theory]
        [InlineData("", (short)10101)]             // InvalidIpAddressError
        [InlineData(Unresolvable, (short)10102)]   // HostnameLookupError
        public void Ping_without_a_usable_address_is_an_error(string address, short code)
        {
            // With no usable address nothing is sent, and the same code reaches both the snapshot
            // and the closed result.
            var run = RunPing(new PingS.PingSensorDefinition { NumberOfPings = 2 }, address);

            Assert.Equal(("ERROR", code, code), (run.Status, run.Snapshot.ResultCode, run.Result.ResultCode));
            Assert.Equal(0, run.Snapshot.PacketsSent);
        }

        // A roundtrip is >= 0 ms and the loss 0 %, so a level of -1 is always exceeded; the error levels win over the warnings.
        [Theory]
        [InlineData(-1, null, null, null, "WARNING", (short)10110)]  // RoundtripWarning
        [InlineData(null, null, -1, null, "WARNING", (short)10111)]  // PacketLossWarning
        [InlineData(-1, -1, null, null, "ERROR", (short)10112)]      // RoundtripError
        [InlineData(-1, null, -1, -1, "ERROR", (short)10113)]        // PacketLossError
        [InlineData(1000, 2000, 50, 90, "OK", (short)0)]
        public void Ping_applies_its_roundtrip_and_packet_loss_levels(int? rtWarning, int? rtError, int? lossWarning, int? lossError, string status, short code)
        {
            // One ping per case keeps runs short. Trace: roundtrip warning alone gives WARNING;
            // loss warning alone gives WARNING; both roundtrip levels give the roundtrip ERROR;
            // loss error beside both warnings gives the loss ERROR; and generous levels give OK.
            var run = RunPing(new PingS.PingSensorDefinition
            {
                NumberOfPings = 1, RoundtripWarningLevel = rtWarning, RoundtripErrorLevel = rtError,
                PacketLossWarningLevelPercent = lossWarning, PacketLossErrorLevelPercent = lossError
            }, "127.0.0.1");

            // PacketsReceived of 1 shows the ping itself succeeded, so only the levels changed the
            // status.
            Assert.Equal((status, code, 1), (run.Status, run.Snapshot.ResultCode, run.Result.PacketsReceived));
        }

        // Every packet lost: no roundtrip average, and the loss alone is logged.
        [Fact]
        public void Ping_that_loses_every_packet_logs_its_loss()
        {
            // The result is built by hand because loopback never loses packets. Its 100 % loss is
            // over the 50 % error level set below.
            var result = new PingS.SensorResult { ResultCode = 10113, PacketsSent = 3, PacketsLost = 3, PacketLossPercentage = 100 };

            // GetLogRecordsForResult returns JSON strings, each read back into a LogRecord.
            var logs = new PingS.PingSensorServer().GetLogRecordsForResult(new PingS.PingSensorDefinition { PacketLossErrorLevelPercent = 50 }, "127.0.0.1", result, DateTime.UtcNow);

            // Only the parenthesised tag and comma that open the message are compared.
            Assert.StartsWith("(LOGEL,", JsonEngine.FromJson<LogRecord>(Assert.Single(logs)).Message);
        }

        // ---------------------------------------------------------------- HTTP

        private static (string Status, HttpS.SensorSnapshot Snapshot, HttpS.SensorResult Result) RunHttp(HttpS.HTTPSensorDefinition definition) =>
            Run<HttpS.SensorSnapshot, HttpS.SensorResult>(new HttpS.HTTPSensor(), definition, "127.0.0.1");

        /// <summary>
        /// A GET expecting 200, with a 5000 ms timeout that the 700 ms /slow route stays well
        /// inside.
        /// </summary>
        private static HttpS.HTTPSensorDefinition HttpGet(string url) =>
            new() { URL = url, Method = HttpSensorMethod.Get, ExpectedHttpStatusCode = HttpStatusCode.OK, Timeout = 5000 };

        [Fact]
        public void Http_get_of_a_local_page_gives_status_times_and_size()
        {
            // A new server per test gives each test its own port, stopped when the using scope
            // ends.
            using var server = new LocalHttpServer();
            var run = RunHttp(HttpGet(server.Url("/page")));

            Assert.Equal(("OK", (short)HttpS.ResultCode.OK, HttpStatusCode.OK), (run.Status, run.Snapshot.ResultCode, run.Snapshot.HttpStatusCode));
            Assert.Equal((Page.Length, Page), (run.Snapshot.ResponseContentLength, run.Snapshot.ResponseBody));
            // There is no space after the colon, so ResponseHeaders holds the headers as the
            // sensor renders them, not the raw lines the server wrote.
            Assert.Contains("Content-Length:" + Page.Length, run.Snapshot.ResponseHeaders);
            // Total bytes are the UTF-8 size of that header text plus the body. Page is ASCII, so
            // its character count equals its byte count.
            Assert.Equal(Encoding.UTF8.GetByteCount(run.Snapshot.ResponseHeaders) + Page.Length, run.Snapshot.LastTotalBytes);
            // Total time is the exact sum of the resolve, connection and download times.
            Assert.Equal(run.Snapshot.LastResolveTime + run.Snapshot.LastConnectionTime + run.Snapshot.LastDownloadTime, run.Snapshot.LastTotalTime);
            // With one sample, the average size equals that sample's byte count.
            Assert.Equal((0, HttpStatusCode.OK, run.Snapshot.LastTotalBytes), (run.Result.ResultCode, run.Result.HttpStatusCode, (int?)run.Result.TotalBytesAvg));
            Assert.Null(run.Result.ResponseBody); // only kept for a failed run
            Assert.Equal(run.Result.TotalBytesAvg, run.Result.StoragePeriodResults[1].TotalBytesAvg);
        }

        /// <summary>
        /// A 404 from /missing is OK when 404 is the expected status. The first pattern reaches the
        /// regex as hello\s+garbedor after C# and then JSON each remove one level of escaping. A
        /// positive pattern that misses is an error, and so is a negative pattern that matches. The
        /// header-scope case finds the text/xml content type the server sends.
        /// </summary>
        [Theory]
        [InlineData("/page", HttpStatusCode.NotFound, null, "ERROR", HttpS.ResultCode.UnexpectedHttpResultCode)]
        [InlineData("/missing", HttpStatusCode.OK, null, "ERROR", HttpS.ResultCode.UnexpectedHttpResultCode)]
        [InlineData("/missing", HttpStatusCode.NotFound, null, "OK", HttpS.ResultCode.OK)]
        [InlineData("/page", HttpStatusCode.OK, "[{\"Pattern\":\"hello\\\\s+garbedor\",\"IsPositive\":true,\"Scope\":\"body\"}]", "OK", HttpS.ResultCode.OK)]
        [InlineData("/page", HttpStatusCode.OK, "[{\"Pattern\":\"goodbye\",\"IsPositive\":true,\"Scope\":\"body\"}]", "ERROR", HttpS.ResultCode.MatchPatternNoMatch)]
        [InlineData("/page", HttpStatusCode.OK, "[{\"Pattern\":\"garbedor\",\"IsPositive\":false,\"Scope\":\"body\"}]", "ERROR", HttpS.ResultCode.MatchPatternUnexpectedMatch)]
        [InlineData("/page", HttpStatusCode.OK, "[{\"Pattern\":\"text/xml\",\"IsPositive\":true,\"Scope\":\"header\"}]", "OK", HttpS.ResultCode.OK)]
        public void Http_checks_the_expected_status_and_the_pattern(string path, HttpStatusCode expected, string matchPattern, string status, HttpS.ResultCode code)
        {
            using var server = new LocalHttpServer();
            // HttpGet expects 200; each case overrides the expected status and sets MatchPattern,
            // a JSON array of pattern objects.
            var definition = HttpGet(server.Url(path));
            definition.ExpectedHttpStatusCode = expected;
            definition.MatchPattern = matchPattern;
            var run = RunHttp(definition);

            Assert.Equal((status, (short)code, (short)code), (run.Status, run.Snapshot.ResultCode, run.Result.ResultCode));
        }

        // the body comes 700 ms after the headers: DownloadTime (and so TotalTime) counts that wait
        [Theory]
        [InlineData(300, null, "WARNING", HttpS.ResultCode.TotalTimeTooHighWarning)]
        [InlineData(100, 300, "ERROR", HttpS.ResultCode.TotalTimeTooHighError)]
        [InlineData(5000, 10000, "OK", HttpS.ResultCode.OK)]
        public void Http_response_slower_than_its_levels(int? warning, int? error, string status, HttpS.ResultCode code)
        {
            // Trace: the download takes at least 700 ms. A 300 ms warning gives WARNING. With
            // levels of 100 and 300 both crossed, the error level wins. Levels of 5000 and 10000
            // stay clear, giving OK.
            using var server = new LocalHttpServer();
            var definition = HttpGet(server.Url("/slow"));
            definition.TotalTimeValueTooHighWarningLevel = warning;
            definition.TotalTimeValueTooHighErrorLevel = error;
            var run = RunHttp(definition);

            Assert.Equal((status, (short)code), (run.Status, run.Snapshot.ResultCode));
            // The lower bound of 600 leaves room below the 700 ms delay for timer granularity; the
            // upper bound is the request timeout.
            Assert.InRange(run.Snapshot.LastDownloadTime ?? 0, 600, 5000);
            Assert.True(run.Snapshot.LastTotalTime >= run.Snapshot.LastDownloadTime);
        }

        [Fact]
        public void Http_to_a_closed_port_or_an_unknown_host_is_an_error()
        {
            // Nothing listens on the free port, so the connect is refused and reported as
            // HttpConnectionError, not as a timeout.
            var closed = RunHttp(HttpGet($"http://127.0.0.1:{FreeTcpPort()}/page"));
            Assert.Equal(("ERROR", (short)HttpS.ResultCode.HttpConnectionError), (closed.Status, closed.Snapshot.ResultCode));

            // The failed name lookup has its own code, distinct from the connection error.
            var unknown = RunHttp(HttpGet($"http://{Unresolvable}/page"));
            Assert.Equal(("ERROR", (short)HttpS.ResultCode.HostnameLookupError), (unknown.Status, unknown.Snapshot.ResultCode));
        }

        // ---------------------------------------------------------------- Connect

        private static (string Status, ConnectS.SensorSnapshot Snapshot, ConnectS.SensorResult Result) RunConnect(ConnectS.ConnectSensorDefinition definition, string address = "127.0.0.1") =>
            Run<ConnectS.SensorSnapshot, ConnectS.SensorResult>(new ConnectS.ConnectSensor(), definition, address);

        /// <summary>
        /// The 2000 ms timeout bounds each connect attempt and is also the upper limit of the
        /// connect time asserted below.
        /// </summary>
        private static ConnectS.ConnectSensorDefinition Connect(int port, ConnectS.ConnectSensorDefinition.ConnectTypeEnum type) =>
            new() { Port = port, FriendlyConnectType = type, Timeout = 2000 };

        [Fact]
        public void Connect_tcp_to_a_listening_port_is_ok_with_its_connect_time()
        {
            // The listener only needs to complete the handshake; the test never accepts the
            // connection.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var run = RunConnect(Connect(((IPEndPoint)listener.LocalEndpoint).Port, ConnectS.ConnectSensorDefinition.ConnectTypeEnum.Tcp));

            // RetryCount 0 means the first attempt connected.
            Assert.Equal(("OK", (short)0, 0), (run.Status, run.Snapshot.ResultCode, run.Snapshot.RetryCount));
            Assert.InRange(run.Snapshot.LastValue, 0, 2000);
            // With one sample, Min, Max and Avg all equal that connect time, and sub-period 1
            // stores the same single value.
            Assert.Equal((run.Snapshot.LastValue, run.Snapshot.LastValue, run.Snapshot.LastValue), (run.Result.Min.Value, run.Result.Max.Value, run.Result.Avg.Value));
            Assert.Equal(run.Snapshot.LastValue, run.Result.StoragePeriodResults[1]);
        }

        [Theory]
        [InlineData("127.0.0.1", (short)10001)]  // ConnectError: nothing listens
        [InlineData("", (short)10002)]           // InvalidIpAddressError
        [InlineData(Unresolvable, (short)10003)] // HostnameLookupError
        public void Connect_tcp_failures_are_errors(string address, short code)
        {
            // On loopback the free port has no listener, so the connect itself fails. The empty
            // and unresolvable addresses fail earlier, at parsing and at name lookup, each with
            // its own code.
            var run = RunConnect(Connect(FreeTcpPort(), ConnectS.ConnectSensorDefinition.ConnectTypeEnum.Tcp), address);

            Assert.Equal(("ERROR", code), (run.Status, run.Snapshot.ResultCode));
            Assert.Equal(code, run.Result.ResultCode);
        }

        [Fact]
        public async Task Connect_udp_to_an_echo_responder_is_ok()
        {
            using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The echo task answers one datagram with the same bytes and returns them as text,
            // which shows what the sensor sent as its probe.
            var answered = Task.Run(async () =>
            {
                UdpReceiveResult received = await echo.ReceiveAsync();
                await echo.SendAsync(received.Buffer, received.RemoteEndPoint);
                return Encoding.UTF8.GetString(received.Buffer);
            });

            var run = RunConnect(Connect(((IPEndPoint)echo.Client.LocalEndPoint).Port, ConnectS.ConnectSensorDefinition.ConnectTypeEnum.Udp));

            Assert.Equal(("OK", (short)0), (run.Status, run.Snapshot.ResultCode));
            // WaitAsync caps the wait at 5 s, so a sensor that sent nothing fails the test instead
            // of hanging it.
            Assert.Equal("CONNECT", await answered.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        // the sensor judges a UDP port that answers "refused" (ICMP port unreachable) as reachable: the host is up.
        [Fact]
        public void Connect_udp_to_a_closed_port_is_judged_reachable()
        {
            int closedPort;
            // The socket is bound only to take a free UDP port and is disposed at once, leaving
            // nothing bound there.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) closedPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var run = RunConnect(Connect(closedPort, ConnectS.ConnectSensorDefinition.ConnectTypeEnum.Udp));

            Assert.Equal(("OK", (short)0), (run.Status, run.Snapshot.ResultCode));
            Assert.InRange(run.Snapshot.LastValue, 0, 1500); // answered, not waited out to the 2 s timeout
        }

        // ---------------------------------------------------------------- XPath

        private static (string Status, XPathS.SensorSnapshot Snapshot, XPathS.SensorResult Result) RunXPath(XPathS.XPathSensorDefinition definition) =>
            Run<XPathS.SensorSnapshot, XPathS.SensorResult>(new XPathS.XPathSensor(), definition, "127.0.0.1");

        [Theory]
        [InlineData(null, null, null, null, "OK", (short)0)]
        [InlineData(null, 40d, null, null, "WARNING", (short)10723)]  // ValueTooHighWarning
        [InlineData(null, 40d, null, 41d, "ERROR", (short)10721)]     // ValueTooHighError
        [InlineData(50d, null, null, null, "WARNING", (short)10722)]  // ValueTooLowWarning
        [InlineData(50d, null, 45d, null, "ERROR", (short)10720)]     // ValueTooLowError
        [InlineData(10d, 50d, 5d, 60d, "OK", (short)0)]
        public void XPath_reads_a_value_of_a_local_xml_document_and_applies_its_levels(double? lowWarning, double? highWarning, double? lowError, double? highError, string status, short code)
        {
            using var server = new LocalHttpServer();
            // ResultValueType Double makes the text 42.5 a number for the four levels. Trace: high
            // warning 40 gives WARNING; adding high error 41 gives ERROR; low warning 50 gives
            // WARNING; adding low error 45 gives ERROR; levels of 5, 10, 50 and 60 around it give
            // OK.
            var run = RunXPath(new XPathS.XPathSensorDefinition
            {
                URL = server.Url("/data.xml"), XPathExpression = "//cpu/@load", ResultValueType = DataFeedDefType.Double,
                ValueTooLowWarningLevel = lowWarning, ValueTooHighWarningLevel = highWarning, ValueTooLowErrorLevel = lowError, ValueTooHighErrorLevel = highError
            });

            Assert.Equal((status, code), (run.Status, run.Snapshot.ResultCode));
            // LastValue is text; the invariant culture reads its decimal point the same way
            // whatever the machine's culture.
            Assert.Equal(42.5, double.Parse(run.Snapshot.LastValue, System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(run.Snapshot.LastTime.HasValue);
            // The result repeats the snapshot's code and value and counts one value for the
            // period.
            Assert.Equal((code, run.Snapshot.LastValue, 1), (run.Result.ResultCode, run.Result.LastValue, run.Result.Count));
        }

        [Theory]
        [InlineData("/data.xml", "//memory/@free", false, "ERROR", (short)10703)] // XPathException: the path matches nothing
        [InlineData("/data.xml", "//memory/@free", true, "OK", (short)0)]         // ... unless missing data is ignored
        [InlineData("/missing", "//cpu/@load", false, "ERROR", (short)10701)]     // HttpRequestError
        public void XPath_without_a_value_is_an_error(string path, string expression, bool ignoreMissing, string status, short code)
        {
            using var server = new LocalHttpServer();
            // Any value read from Xml would cross the warning level of 40. An OK status therefore
            // shows that no value was evaluated against it.
            var run = RunXPath(new XPathS.XPathSensorDefinition
            {
                URL = server.Url(path), XPathExpression = expression, ValueTooHighWarningLevel = 40, IgnoreDataNotAvailable = ignoreMissing
            });

            Assert.Equal((status, code), (run.Status, run.Snapshot.ResultCode));
            Assert.Null(run.Snapshot.LastValue);
            // Count stays 0 even when missing data is ignored: no value enters the period's
            // result.
            Assert.Equal((code, 0), (run.Result.ResultCode, run.Result.Count));
        }

        // ---------------------------------------------------------------- External HTTP (server side only)

        [Fact]
        public void External_http_server_renders_log_records_and_averages_of_a_result()
        {
            // The sample time becomes each log record's timestamp; the evaluation time passed
            // later is one minute after it.
            var at = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Builds one checkpoint sample with times and size as strings. Empty strings mean no
            // value and are left out of the averages.
            HeartbeatSensorExternalHttpSample Sample(string status, ExternalHttpResultCodeEnum code, string resolve, string connect, string download, string bytes) =>
                new() { Status = status, ResultCode = (short)code, ResolveTime = resolve, ConnectionTime = connect, DownloadTime = download, TotalBytes = bytes,
                        TimestampUtc = NullableDateTime.Create(at), CheckpointName = "Amsterdam" };

            // The unconfirmed DNS error is logged as a warning with the same code 13052, while the
            // confirmed one is logged as an error.
            var dnsUnconfirmed = Sample("ERROR", ExternalHttpResultCodeEnum.DnsLookupError, "", "", "", "");
            dnsUnconfirmed.Unconfirmed = true;
            // The changed sample is left out of the log records, yet its times of 1, 1, 1 and size
            // 2 still count in the averages.
            var changed = Sample("OK", ExternalHttpResultCodeEnum.OK, "1", "1", "1", "2");
            changed.StatusIsChanged = true; // reported with its snapshot, not again with the result
            var result = new ExtHttp.SensorResult
            {
                Samples = new()
                {
                    Sample("OK", ExternalHttpResultCodeEnum.OK, "10", "20", "30", "1000"),
                    Sample("WARNING", ExternalHttpResultCodeEnum.TotalTimeTooHighWarning, "10", "20", "570", "3000"),
                    Sample("ERROR", ExternalHttpResultCodeEnum.DnsLookupError, "", "", "", ""),
                    dnsUnconfirmed,
                    changed
                }
            };
            // After the JSON round trip, the samples hold only what their serialized form keeps.
            result = JsonEngine.FromJson<ExtHttp.SensorResult>(JsonEngine.ToJson(result)); // as the collector reads it
            var definition = new ExtHttp.SensorDefinition { Url = "https://shop.example/basket", TotalTimeValueTooHighWarningLevel = 500 };
            var server = new ExtHttp.ExternalHttpSensorServer();

            // Log records come back as JSON and are read into LogRecord. Five samples give four
            // records because the changed one is skipped.
            var logs = server.GetLogRecordsForResult(definition, "", result, at.AddMinutes(1)).Select(JsonEngine.FromJson<LogRecord>).ToList();

            Assert.Equal(new[] { (LogRecord.LOG_SUCCEEDED, (short)0), (LogRecord.LOG_WARNING, (short)13013), (LogRecord.LOG_ERROR, (short)13052), (LogRecord.LOG_WARNING, (short)13052) },
                logs.Select(l => (l.DeviceLogTypeId, l.ResultCode)));
            // Each message opens with a tag for its kind of outcome, and every message names the
            // URL's host.
            Assert.Equal(new[] { "(LogICP,", "(LogWHT,", "(LogDNS,", "(LogDNS," }, logs.Select(l => l.Message.Substring(0, l.Message.IndexOf(',') + 1)));
            Assert.All(logs, l => Assert.Contains("shop.example", l.Message));
            // TimestampString is the sample's time in ISO 8601 UTC with a Z suffix, not the
            // evaluation time.
            Assert.Equal("2024-05-06T07:08:09Z", logs[0].TimestampString);

            // feeds 0 total time, 1 resolve, 2 connection, 3 download, 4 total bytes: averages over the samples that have a value
            string Feed(short id) => server.GetDataFeedValue(definition, id, result);
            Assert.Equal(("221", "7", "1334"), (Feed(0), Feed(1), Feed(4))); // (60+600+3)/3, (10+10+1)/3, (1000+3000+2)/3
            // A result with no samples gives an empty string, not 0.
            Assert.Equal(string.Empty, server.GetDataFeedValue(definition, 0, new ExtHttp.SensorResult()));
            // The status text matches here regardless of case: lower-case warning maps to the
            // Warning enum value.
            Assert.Equal((short)Garbedor.Infra.SensorHelper.SensorStatusEnum.Warning, server.CalculateStatus(definition, "warning", null));
        }
    }
}
