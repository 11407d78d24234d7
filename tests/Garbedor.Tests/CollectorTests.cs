/*
 * Checks agent registration and the message exchange against FakeCollector, a small HTTP server
 * run inside the test. FakeCollector checks Basic credentials, answers /Register and /Message, and
 * records names, registrations and message part types in concurrent collections that the
 * assertions read. The tests reach it through console commands, through CollectorClient directly
 * for the error mapping, and through ICollectorHandler for full exchanges. The constructor deletes
 * the settings and user files so every test starts unregistered, and Dispose closes the server
 * before SettingsFolder restores the folder.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Garbedor.Infra.Agent;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Control;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.Shared.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garbedor.Tests
{
    /// <summary>
    /// Registration and the message exchange through the real CollectorClient/CollectorHandler against an in-test collector.
    /// Both write the machine-wide settings folder, so each test puts back every file it found there and removes the ones it made.
    /// </summary>
    [Collection("AgentConsole")]
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// These are the only portal credentials FakeCollector accepts at /Register.
        /// </summary>
        private const string User = "portal-user", Password = "right";
        private readonly SettingsFolder _settings = new();
        /// <summary>
        /// Each test gets its own server on its own port; the constructor starts listening and the
        /// accept loop at once.
        /// </summary>
        private readonly FakeCollector _collector = new(User, Password);

        public CollectorTests()
        {
            File.Delete(Path.Combine(_settings.Path, SettingsEngine.GetSettingsFileName())); // start unregistered
            // Removing the user file keeps Initialize from registering on its own, except in the
            // test that writes one.
            File.Delete(Path.Combine(_settings.Path, SettingsEngine.GetUserFileName()));
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends Loop.
            _collector.Dispose();
            _settings.Dispose();
        }

        private ServiceProvider Provider() => AgentProvider.Create(_collector.Url,
            new() { ["Collector:Timeout"] = "5", ["State:LoadDataConnectTimeout"] = "1" });

        /// <summary>
        /// An unregistered agent reads back as an empty string, which the wrong-password check
        /// relies on.
        /// </summary>
        private static string SavedName() =>
            SettingsEngine.GetStringValue(SettingsEngine.GetSettingsFileName(), SettingsEngine.key.AgentName, SettingsEngine.Mode.PlainText);

        /// <summary>
        /// Only Console.Out is swapped, since parsed commands read no input.
        /// </summary>
        private static string Run(LocalCommandHandler handler, string line)
        {
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { handler.Parse(line).Execute(handler).WriteToConsole(); }
            finally { Console.SetOut(oldOut); }
            return output.ToString();
        }

        /// <summary>
        /// A wrong portal password comes back as 400 user_unknown, and a rejected agent at /Message
        /// as 401; both surface as this exception type.
        /// </summary>
        private static Exception Fails(LocalCommandHandler handler, string line) =>
            Assert.Throws<UserUnknownConsoleException>(() => handler.Parse(line).Execute(handler));

        [Fact]
        public void RegisterWithRightAndWrongPassword()
        {
            using var provider = Provider();
            var handler = ActivatorUtilities.CreateInstance<LocalCommandHandler>(provider);

            Assert.Contains("invalid or unauthorized", Fails(handler, $"register {User} wrong").Message);
            // A failed registration saves no name.
            Assert.Equal(string.Empty, SavedName());

            string said = Run(handler, $"register {User} {Password}");
            string name = SavedName();
            // The saved name must be one that FakeCollector handed out, e.g. "agent-" followed by
            // eight hex characters.
            Assert.True(_collector.Agents.ContainsKey(name), $"saved '{name}'");
            Assert.Contains($"Agent {name} registered.", said);
            Assert.Contains($"registered with ID '{name}'", Run(handler, "info"));

            // A failed re-registration keeps the earlier name.
            Assert.Contains("invalid or unauthorized", Fails(handler, $"reregister {User} wrong").Message);
            Assert.Equal(name, SavedName());
        }

        [Fact]
        public async Task CollectorClientMapsTheErrorAnswers()
        {
            using var provider = Provider();
            var client = provider.GetRequiredService<CollectorClient>();
            var body = new Dictionary<string, string>();

            // 401 (unknown agent at /Message), then 400 with user_unknown (wrong portal password at /Register)
            await Assert.ThrowsAsync<UserUnknownConsoleException>(() => client.Call<Response>(CollectorClient.Location.Message, "nobody", "nothing", body));
            await Assert.ThrowsAsync<UserUnknownConsoleException>(() => client.Call<RegistrationResponse>(CollectorClient.Location.Register, User, "wrong", body));

            // A forced error answers every request with 400 and this code, ahead of any credential
            // or path check.
            _collector.ForcedError = ExceptionInfo.ExceptionCode.invalid_agent_version;
            await Assert.ThrowsAsync<InvalidAgentVersionConsoleException>(() => client.Call<RegistrationResponse>(CollectorClient.Location.Register, User, Password, body));

            _collector.ForcedError = ExceptionInfo.ExceptionCode.general; // not mapped: the plain HTTP error
            await Assert.ThrowsAsync<HttpRequestException>(() => client.Call<RegistrationResponse>(CollectorClient.Location.Register, User, Password, body));
        }

        [Fact]
        public async Task OneMessageRoundTripBringsTheDefsToTheSensorWorkers()
        {
            using var provider = Provider();
            var handler = ActivatorUtilities.CreateInstance<LocalCommandHandler>(provider);
            Run(handler, $"register {User} {Password}");
            var collector = provider.GetRequiredService<ICollectorHandler>();

            // Initialize comes before Start; ExecuteSync then runs a single exchange with the
            // collector.
            collector.Initialize();
            Assert.True(collector.Start());
            await collector.ExecuteSync();

            // Exactly one message arrived, sent under the saved agent name.
            Assert.Equal(new[] { SavedName() }, _collector.MessagesFrom.ToArray());
            Assert.Contains(MessagePartType.NameValue.CheckDefs, _collector.Parts);
            Assert.Contains(MessagePartType.NameValue.CredentialStoreInfo, _collector.Parts);
            var sensors = provider.GetRequiredService<ISensorWorkers>();
            Assert.Contains(sensors.GetAllDeviceWorkers(), w => w.TaskGuid == FakeCollector.DeviceId); // a device worker's task id is its device id
            // The address comes from the Defs that FakeCollector returns.
            Assert.Equal("127.0.0.1", sensors.GetDeviceDef(FakeCollector.DeviceId)?.Address);
        }

        [Fact]
        public async Task UserJsonInTheSettingsFolderRegistersTheAgent()
        {
            using var provider = Provider();
            string userFile = Path.Combine(_settings.Path, SettingsEngine.GetUserFileName());
            // AccountName reaches the collector as the "Instance" registration description, as the
            // tuple asserted below shows.
            File.WriteAllText(userFile, $"{{\"Username\":\"{User}\",\"Password\":\"{Password}\",\"AccountName\":\"account-1\"}}");
            var collector = provider.GetRequiredService<ICollectorHandler>();

            collector.Initialize();
            await collector.ExecuteSync();

            Assert.Equal((User, Password, "account-1"), Assert.Single(_collector.Registrations));
            // The user file is deleted once registration has used it.
            Assert.False(File.Exists(userFile));
            Assert.True(_collector.Agents.ContainsKey(SavedName()), $"saved '{SavedName()}'");
        }

        [Fact]
        public async Task StopOfAnUnregisteredAgentWithQueuedMessagesReturns()
        {
            using var provider = Provider();
            var collector = provider.GetRequiredService<ICollectorHandler>();
            collector.Initialize();
            Assert.True(collector.Start());
            // One queued message while unregistered; Stop(false) must still return true.
            provider.GetRequiredService<IMessageQueue>().AppendRequestDef(new RequestDef());

            var stop = Task.Run(() => collector.Stop(false));

            // WhenAny yields the stop task only if it finishes before the 10-second delay.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.True(await stop);
        }
    }

    /// <summary>A small collector on http://127.0.0.1:{free port}: PUT /Register (portal user) and PUT /Message (agent),
    /// both with Basic auth, in the wire format of stubs/Collector.</summary>
    internal sealed class FakeCollector : IDisposable
    {
        public static readonly Guid DeviceId = new("5eb1c0de-0000-4000-8000-000000000001");
        private readonly HttpListener _listener = new();
        private readonly string _user, _password;

        public string Url { get; }
        public ExceptionInfo.ExceptionCode? ForcedError { get; set; }
        public ConcurrentDictionary<string, string> Agents { get; } = new();
        public ConcurrentQueue<(string User, string Password, string Instance)> Registrations { get; } = new();
        public ConcurrentQueue<string> MessagesFrom { get; } = new();
        public ConcurrentQueue<MessagePartType.NameValue> Parts { get; } = new();

        public FakeCollector(string user, string password)
        {
            (_user, _password) = (user, password);
            // Binding to port 0 lets the OS choose a free loopback port; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The accept loop runs in the background for the server's whole life.
            _ = Task.Run(Loop);
        }

        public void Dispose() => _listener.Close();

        private async Task Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; } // closed
                // Any failure while answering becomes a 500 carrying the exception text.
                try { Answer(context); }
                catch (Exception e) { Write(context, 500, e.ToString()); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            // Without a header the empty Base64 payload decodes to an empty name and an empty
            // password, which no check accepts.
            string header = request.Headers["Authorization"] ?? "Basic ";
            // Splitting at the first colon only keeps any colons that are part of the password.
            string[] basic = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            string name = basic[0], password = basic.Length > 1 ? basic[1] : string.Empty;

            Stream stream = request.InputStream;
            // A gzip-compressed body is decompressed before it is read as UTF-8.
            if (request.Headers["Content-Encoding"]?.Contains("gzip", StringComparison.OrdinalIgnoreCase) == true)
                stream = new GZipStream(stream, CompressionMode.Decompress);
            string body = new StreamReader(stream, Encoding.UTF8).ReadToEnd();

            if (ForcedError is { } code)
                Error(context, code);
            else if (request.HttpMethod == "PUT" && request.Url!.AbsolutePath == "/Register")
            {
                if (name != _user || password != _password)
                {
                    Error(context, ExceptionInfo.ExceptionCode.user_unknown);
                    return;
                }
                string instance = null;
                // Without an "Instance" description, instance stays null in the recorded tuple.
                JsonEngine.FromJson<RegistrationRequest>(body)?.RegistrationDescriptions?.TryGetValue("Instance", out instance);
                Registrations.Enqueue((name, password, instance));
                // The new agent's name is "agent-" plus the first eight hex digits of a GUID; its
                // password is another GUID, stored for the /Message check.
                string agent = "agent-" + Guid.NewGuid().ToString("N")[..8];
                Agents[agent] = Guid.NewGuid().ToString("N");
                Write(context, 200, JsonEngine.ToJson(new RegistrationResponse { UserName = agent, Password = Agents[agent] }));
            }
            else if (request.HttpMethod == "PUT" && request.Url!.AbsolutePath == "/Message")
            {
                // An unknown name or a wrong password is answered with 401.
                if (!Agents.TryGetValue(name, out string expected) || expected != password)
                {
                    Write(context, 401, "Unknown agent");
                    return;
                }
                var message = JsonEngine.FromJson<Request>(body);
                MessagesFrom.Enqueue(name);
                foreach (var part in message.MessageParts ?? new List<SerializedMessagePart>())
                    Parts.Enqueue(part.Type.Name);

                // Every message is answered with one device def under the fixed DeviceId, and the
                // next request is asked for five seconds later.
                var defs = new Defs { Devices = new List<DeviceDef> { new() { DeviceId = DeviceId, SampleFrequency = 60, Hash = "device-1", Address = "127.0.0.1" } } };
                var now = DateTime.UtcNow;
                // The response repeats the request's Version.
                var response = new Response { Version = message.Version, CurrentTime = new MessagingDateTime(now), NextRequest = new MessagingDateTime(now.AddSeconds(5)) };
                response.MessageParts = new List<SerializedMessagePart> { new(defs) };
                Write(context, 200, JsonEngine.ToJson(response));
            }
            else
                Write(context, 404, "Not found");
        }

        /// <summary>
        /// The error body is a JSON ExceptionInfo whose Code the client maps; its Message is just
        /// the code's name.
        /// </summary>
        private static void Error(HttpListenerContext context, ExceptionInfo.ExceptionCode code) =>
            Write(context, 400, JsonEngine.ToJson(new ExceptionInfo { ExceptionId = Guid.NewGuid(), Code = code, Message = code.ToString() }));

        private static void Write(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            // The length is set before the body is written, and Close ends the response so the
            // client's call returns.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
