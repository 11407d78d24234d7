/*
 * Runs the guard's services in a generic host and connects agent ends in the same process through
 * a pipe that is named uniquely per test. TestService takes the place of the agent's service: the
 * guard's start and stop only change its counters and Running flag. Agent links the two sides. An
 * agent end's stop action ends that end, and a guard start calls Started, which builds a fresh
 * AgentEnd and hands it to the test's callback. Tests poll with WaitFor, the update archive is
 * fetched from FileServer on loopback, and Dispose ends the agent ends before it stops the hosts
 * and deletes the folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Garbedor.Infra.Shared;
using Garbedor.ServiceGuard;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.Shared.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Xunit;
using MessageType = Garbedor.ServiceGuard.Lib.PipeMessage.PipeMessage.MessageType;

namespace Garbedor.Tests
{
    /// <summary>
    /// The guard as GuardSetup joins it (pipe server, state manager in the guard role, updater) against the agent's end
    /// of the pipe (PipeClient and a StateManager in the agent role); the agent's service, as the guard sees it, is a
    /// ServiceControl whose start and stop the test carries out. Update archives are served from 127.0.0.1; all folders are temporary.
    /// </summary>
    [Collection("AgentConsole")]
    public class ServiceGuardTests : IDisposable
    {
        /// <summary>
        /// The temporary root for install, update, backup, new and www, deleted in Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("serviceguard").FullName;
        /// <summary>
        /// A new name per test instance keeps a pipe from connecting to the guard of another test.
        /// </summary>
        private readonly string _pipeName = "GarbedorGuardTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every agent end is listed here, including those made after a restart, so Dispose can end
        /// their loops and pipes.
        /// </summary>
        private readonly List<IDisposable> _ends = new();
        private readonly List<IHost> _hosts = new();

        private string Install => Path.Combine(_dir, "install");

        /// <summary>
        /// The ends are disposed first so their loops stop sending, then the hosts are stopped and
        /// waited on, and the folder is deleted last, after nothing writes to it any more.
        /// </summary>
        public void Dispose()
        {
            _ends.ForEach(e => e.Dispose());
            foreach (IHost host in _hosts)
            {
                host.StopAsync().Wait();
                host.Dispose();
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>A service whose state the test sets: the agent seen by the guard, or the guard seen by the agent.</summary>
        private class TestService : ServiceControl
        {
            /// <summary>
            /// Volatile because guard threads read it while the stop action writes it on an agent
            /// end's thread.
            /// </summary>
            public volatile bool Running = true;
            /// <summary>
            /// Counted inside StartService and StopService; the tests poll them to see what the
            /// guard did.
            /// </summary>
            public int Starts, Stops;
            /// <summary>
            /// A no-op until Agent replaces it; it runs inside StartService before the start
            /// returns true.
            /// </summary>
            public Action Started = () => { };

            public TestService(IOptions<ServiceControlSettings> settings, IPipe pipe) : base(settings, pipe, NullLogger<ServiceControl>.Instance) { }
            /// <summary>
            /// The status depends only on Running, so the stop action's setting of Running to false
            /// is what the guard sees as a stopped agent.
            /// </summary>
            public override ServiceStatus GetStatus() => Running ? ServiceStatus.Running : ServiceStatus.Stopped;
            public override string GetName() => "agent";
            public override string GetServiceType() => "Test";
            protected override bool StartService() { Starts++; Running = true; Started(); return true; }
            protected override bool StopService() { Stops++; Running = false; return true; }
        }

        /// <summary>The agent's end: its pipe client and state manager, ticking as the agent's StateWorker does.</summary>
        private class AgentEnd : IDisposable
        {
            /// <summary>
            /// Received is written by the pipe's event handler and read by Got, both under a lock
            /// on the list.
            /// </summary>
            public readonly PipeClient Pipe;
            public readonly StateManager State;
            public readonly List<PipeMessage> Received = new();
            private readonly CancellationTokenSource _stop = new();

            /// <summary>
            /// With sendAlive false the end stays connected and keeps ticking but never sends
            /// Alive, which is how an agent that has stopped reporting looks.
            /// </summary>
            public AgentEnd(string pipeName, Action stopAction, bool sendAlive = true)
            {
                Pipe = new PipeClient(Options.Create(new PipeSettings { Name = pipeName }), NullLogger<PipeClient>.Instance);
                Pipe.MessageReceivedEvent += (_, e) => { lock (Received) Received.Add(e.Message); };
                // On this side the guard's service is also a TestService, whose Running starts as
                // true.
                var guard = new TestService(Options.Create(new ServiceControlSettings()), Pipe);
                State = new StateManager(Pipe, guard, Options.Create(new StateSettings { IsAgent = true, LoadDataConnectTimeout = 10 }),
                    null, null, NullLogger<StateManager>.Instance);
                State.RegisterStopAction(stopAction);
                // The client starts before the loop, so the first Alive has a pipe to go to.
                Pipe.Start();
                // Every 100 ms the loop sends Alive (when enabled) and then runs one ExecuteSync
                // step, until Dispose cancels it.
                Task.Run(() =>
                {
                    var messages = new PipeMessageHandler();
                    while (!_stop.IsCancellationRequested)
                    {
                        if (sendAlive)
                            Pipe.SendMessage(messages.CreateAliveMessageString());
                        State.ExecuteSync();
                        Thread.Sleep(100);
                    }
                });
            }

            /// <summary>
            /// A null match accepts any message of the given type.
            /// </summary>
            public bool Got(MessageType type, Func<PipeMessage, bool> match = null)
            {
                lock (Received) return Received.Any(m => m.Type == type && (match?.Invoke(m) ?? true));
            }

            /// <summary>
            /// The check makes a second Dispose do nothing, since the stop action can dispose an
            /// end that the test's Dispose then reaches again.
            /// </summary>
            public void Dispose()
            {
                if (!_stop.IsCancellationRequested)
                {
                    _stop.Cancel();
                    Pipe.Stop();
                }
            }
        }

        /// <summary>
        /// The defaults point the guard at this test's pipe and install folder with a WaitRestart
        /// of 1; each pair given replaces or adds one key.
        /// </summary>
        private (StateManager guard, TestService agent) Guard(params (string key, string value)[] settings)
        {
            var config = new Dictionary<string, string>
            {
                ["Pipe:Name"] = _pipeName,
                ["ServiceControl:ProcessDirectory"] = Install,
                ["State:WaitRestart"] = "1",
            };
            foreach (var (key, value) in settings)
                config[key] = value;
            IHost host = new HostBuilder()
                .ConfigureAppConfiguration(c => c.AddInMemoryCollection(config))
                .ConfigureServices((context, services) =>
                {
                    // Registered after GuardSetup.AddServices, the TestService is the
                    // ServiceControl the container returns, because the last registration wins.
                    // ActivatorUtilities takes its settings and pipe from the container.
                    GuardSetup.AddServices(services, context.Configuration, RuntimeInformation.IsOSPlatform);
                    services.AddSingleton<ServiceControl>(sp => ActivatorUtilities.CreateInstance<TestService>(sp));
                })
                .Build();
            ((UpdateDownloader)host.Services.GetRequiredService<IUpdateDownloader>()).CustomFolder = Path.Combine(_dir, "update");
            var files = (UpdateFiles)host.Services.GetRequiredService<IUpdateFiles>();
            files.CustomFolderUpdate = Path.Combine(_dir, "update");
            files.CustomFolderBackup = Path.Combine(_dir, "backup");
            host.Start();
            _hosts.Add(host);
            return (host.Services.GetRequiredService<StateManager>(), (TestService)host.Services.GetRequiredService<ServiceControl>());
        }

        /// <summary>An agent end whose stop action stops the agent's service as the guard sees it; the guard's start starts a new one.</summary>
        private AgentEnd Agent(TestService agent, Action<AgentEnd> restarted = null, bool sendAlive = true)
        {
            // The variable is declared before it is assigned so that the stop action can refer to
            // the end it belongs to.
            AgentEnd end = null;
            // The stop action closes this end and then reports the agent stopped, as a real agent
            // that exits would.
            end = new AgentEnd(_pipeName, () => { end.Dispose(); agent.Running = false; }, sendAlive);
            _ends.Add(end);
            // Each guard start runs on a pool thread, so StartService returns at once. There it
            // builds a new end through Agent, which hooks Started again for any later start, and
            // hands that end to the callback.
            agent.Started = () => Task.Run(() => restarted?.Invoke(Agent(agent, restarted)));
            return end;
        }

        /// <summary>
        /// Polls every 100 ms and fails with the given description once the seconds run out.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Serves the files of a folder on 127.0.0.1.</summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener _listener = new();
            public readonly string Url;

            public FileServer(string folder)
            {
                // Binding port 0 lets the system pick a free port; the probe is stopped so that
                // HttpListener can take the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // GetContext throws once Close has been called, which ends the serving task.
                Task.Run(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = _listener.GetContext(); } catch { return; }
                        // The request path, without its leading slash, is looked up in the served
                        // folder; a missing file gets 404 with no body.
                        string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                        context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                        if (File.Exists(path))
                            context.Response.OutputStream.Write(File.ReadAllBytes(path));
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        /// <summary>Old agent files in the install folder, and a zip of new ones served from 127.0.0.1.</summary>
        private DownloadFile Release(FileServer server, string hash = null)
        {
            // The old install: agent.dll containing "old", and plugins/kept.dll, which the archive
            // does not contain.
            Directory.CreateDirectory(Path.Combine(Install, "plugins"));
            File.WriteAllText(Path.Combine(Install, "agent.dll"), "old");
            File.WriteAllText(Path.Combine(Install, "plugins", "kept.dll"), "kept");
            // The new release: a changed agent.dll and a new plugins/added.dll, zipped into www
            // where FileServer serves it.
            string source = Path.Combine(_dir, "new");
            Directory.CreateDirectory(Path.Combine(source, "plugins"));
            File.WriteAllText(Path.Combine(source, "agent.dll"), "new");
            File.WriteAllText(Path.Combine(source, "plugins", "added.dll"), "added");
            string zip = Path.Combine(_dir, "www", "agent.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            ZipFile.CreateFromDirectory(source, zip);
            // By default the hash is computed from the zip, so it matches what is served; a hash
            // passed in replaces it. FileCount 2 matches the two files in the archive.
            return new DownloadFile { Name = "agent.zip", Url = server.Url + "agent.zip", Hash = hash ?? HashEngine.CalculateHashOfFile(zip), FileCount = 2 };
        }

        /// <summary>
        /// Reads the message's Data as an update result and compares only its ErrorType.
        /// </summary>
        private static bool Result(PipeMessage message, AgentUpdateResult result) =>
            JsonConvert.DeserializeObject<PipeMessageDataUpdateResult>(message.Data).ErrorType == result;

        [Fact]
        public void PipeCarriesFramedMessagesBothWays()
        {
            // Server and client share the same settings, so both use the same pipe name.
            var settings = Options.Create(new PipeSettings { Name = _pipeName });
            var server = new PipeServer(settings, NullLogger<PipeServer>.Instance);
            var client = new PipeClient(settings, NullLogger<PipeClient>.Instance);
            var atServer = new List<string>();
            var atClient = new List<PipeMessage>();
            server.MessageReceivedEvent += (_, e) => { lock (atServer) atServer.Add(e.MessageString); };
            client.MessageReceivedEvent += (_, e) => { lock (atClient) atClient.Add(e.Message); };
            // Neither end reports a connection before Start.
            Assert.False(server.IsConnected || client.IsConnected);
            try
            {
                server.Start();
                client.Start();
                WaitFor(() => server.IsConnected && client.IsConnected, "the connection");

                var messages = new PipeMessageHandler();
                string longText = new string('x', 5000); // more than one read of the pipe's 2048-byte buffer
                var accented = new[] { new string('é', 3000), "x" + new string('é', 3000) }; // one of them has a two-byte character across two reads
                Assert.True(server.SendMessage(messages.CreateUpdateFailedMessageString(longText, AgentUpdateResult.AU_ERROR_UNEXPECTED)));
                Assert.True(server.SendMessage(messages.CreateRestartMessageString()));
                // Plain text that is not JSON, which the server records as it arrived.
                Assert.True(client.SendMessage("not a pipe message"));
                Assert.True(client.SendMessage(messages.CreateAliveMessageString()));
                // Each accented text is sent in both directions, so each side ends with four
                // messages.
                Assert.All(accented, text => Assert.True(server.SendMessage(text) && client.SendMessage(text)));

                WaitFor(() => { lock (atClient) return atClient.Count == 4; }, "four messages at the client");
                Assert.Equal(new[] { MessageType.UpdateResult, MessageType.Restart }, atClient.Take(2).Select(m => m.Type));
                // The 5000 characters come back whole even though they span several reads.
                Assert.Equal(longText, JsonConvert.DeserializeObject<PipeMessageDataUpdateResult>(atClient[0].Data).ErrorMessage);
                WaitFor(() => { lock (atServer) return atServer.Count == 4; }, "four messages at the server");
                // Messages arrive in the order they were sent, and the raw text comes through
                // unchanged.
                Assert.Equal("not a pipe message", atServer[0]);
                Assert.Equal(MessageType.Alive, JsonConvert.DeserializeObject<PipeMessage>(atServer[1]).Type);
                // Both accented texts arrive intact and in order, including the one with a
                // character split across two reads.
                Assert.Equal(accented, atServer.Skip(2));
            }
            finally
            {
                // Both ends are stopped even when an assertion fails, so no pipe is left open for
                // the next test.
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void AgentAsksForARestartAndComesBackWithItsData()
        {
            var (guard, agent) = Guard();
            bool? loadData = null;
            // The callback records whether the restarted agent's state manager says it must load
            // its data.
            AgentEnd first = Agent(agent, restarted => loadData = restarted.State.RequireLoadData());
            WaitFor(() => first.State.State == ControlState.Running && guard.State == ControlState.Running, "both ends to run");

            // The agent asks the guard for a restart. The guard's stop runs this end's stop
            // action, and the guard's start then brings up a new end.
            Assert.True(first.State.RestartService());

            WaitFor(() => loadData != null, "the restarted agent to ask for its data");
            Assert.True(loadData);
            // The restart went through a single start.
            Assert.Equal(1, agent.Starts);
        }

        [Fact]
        public void AgentThatStopsSendingAliveIsRestarted()
        {
            // With the alive check on and a 1-second timeout, an end that never sends Alive is
            // treated as hung.
            var (_, agent) = Guard(("State:DoAliveCheck", "true"), ("State:AliveTimeout", "1"));
            Agent(agent, sendAlive: false);

            // One stop and then one start: the guard restarted the agent instead of just starting
            // it again.
            WaitFor(() => agent.Starts == 1, "the guard to start the agent again");
            Assert.Equal(1, agent.Stops);
        }

        [Fact]
        public void GuardDownloadsInstallsAndRestartsTheAgent()
        {
            var (guard, agent) = Guard();
            using var server = new FileServer(Path.Combine(_dir, "www"));
            DownloadFile archive = Release(server);
            // Sent in UpdateMe as the version the agent reports for itself.
            Version version = VersionInfoOfThisProcess();
            AgentEnd restartedEnd = null;
            // The update result goes to the end that appears after the restart, so the callback
            // keeps it for the assertions below.
            AgentEnd first = Agent(agent, restarted => { restartedEnd = restarted; restarted.State.RequireLoadData(); });
            WaitFor(() => first.State.State == ControlState.Running && guard.State == ControlState.Running, "both ends to run");

            // The agent asks the guard to update it with the one archive.
            first.Pipe.SendMessage(new PipeMessageHandler().CreateUpdateMeMessageString(new List<DownloadFile> { archive }, version, false));

            WaitFor(() => restartedEnd != null && restartedEnd.Got(MessageType.UpdateResult), "the update result");
            Assert.True(restartedEnd.Got(MessageType.UpdateResult, m => Result(m, AgentUpdateResult.AU_OK)));
            // agent.dll is replaced and plugins/added.dll is added, while plugins/kept.dll stays,
            // so the update overwrites and adds without removing files the archive lacks.
            Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "agent.dll")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(Install, "plugins", "added.dll")));
            Assert.True(File.Exists(Path.Combine(Install, "plugins", "kept.dll")));
            // The update and backup folders are removed once the update is done.
            WaitFor(() => !Directory.Exists(Path.Combine(_dir, "update")) && !Directory.Exists(Path.Combine(_dir, "backup")), "the clean-up");
        }

        [Fact]
        public void ArchiveWithAnotherHashLeavesTheAgentAndReportsTheDownloadError()
        {
            var (guard, agent) = Guard();
            using var server = new FileServer(Path.Combine(_dir, "www"));
            // A hash that does not match the served zip, so the downloaded file fails its check.
            DownloadFile archive = Release(server, hash: "bm90IHRoZSBoYXNo");
            AgentEnd first = Agent(agent);
            WaitFor(() => first.State.State == ControlState.Running && guard.State == ControlState.Running, "both ends to run");

            first.Pipe.SendMessage(new PipeMessageHandler().CreateUpdateMeMessageString(new List<DownloadFile> { archive }, new Version(9, 9, 9, 9), false));

            // No restart takes place, so the result reaches the first end.
            WaitFor(() => first.Got(MessageType.UpdateResult), "the update result");
            Assert.True(first.Got(MessageType.UpdateResult, m => Result(m, AgentUpdateResult.AU_ERROR_DOWNLOAD_FAILED)));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "agent.dll")));
            Assert.False(File.Exists(Path.Combine(Install, "plugins", "added.dll")));
            // The install keeps its old files, and the agent was never started again and is still
            // running.
            Assert.Equal(0, agent.Starts);
            Assert.True(agent.Running);
        }

        [Fact]
        public void RestorePutsBackTheBackedUpFiles()
        {
            // Drives the downloader and file updater directly, without a host, to reach Restore.
            using var server = new FileServer(Path.Combine(_dir, "www"));
            DownloadFile archive = Release(server);
            var downloader = new UpdateDownloader(new UpdateDownloaderUtilities(), Options.Create(new Garbedor.ServiceGuard.Lib.StorageSettings()), NullLogger<UpdateDownloader>.Instance)
                { CustomFolder = Path.Combine(_dir, "update") };
            var files = new UpdateFiles(Options.Create(new ServiceControlSettings { ProcessDirectory = Install }), Options.Create(new Garbedor.ServiceGuard.Lib.StorageSettings()), NullLogger<UpdateFiles>.Instance)
                { CustomFolderUpdate = Path.Combine(_dir, "update"), CustomFolderBackup = Path.Combine(_dir, "backup") };
            // Both are told this is a Service update before the download begins.
            downloader.SetDownloadData(new[] { archive }, UpdateType.Service);
            files.SetUpdateData(UpdateType.Service);
            // The download runs in the background; Busy turns false once it ends, and Done and
            // CheckDownloads must then both hold.
            downloader.DownloadFiles();
            WaitFor(() => !downloader.Busy, "the download");
            Assert.True(downloader.Done && downloader.CheckDownloads());
            // Update copies the new files over the install, which puts the new agent.dll in place.
            Assert.True(files.Update());
            Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "agent.dll")));

            // Recording a failed start before Restore sets the error type to AU_ERROR_UNEXPECTED.
            files.SetErrorFailedStart("Unable to start service after 4 attempts");
            // Restore copies the backed-up files back, so agent.dll reads "old" again.
            Assert.True(files.Restore());

            Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "agent.dll")));
            Assert.Equal(AgentUpdateResult.AU_ERROR_UNEXPECTED, files.ErrorType);
            // CleanUp removes both the update and the backup folders.
            Assert.True(files.CleanUp());
            Assert.False(Directory.Exists(Path.Combine(_dir, "update")) || Directory.Exists(Path.Combine(_dir, "backup")));
        }

        /// <summary>The version the agent's end reports as its own after an update (its entry assembly's).</summary>
        private static Version VersionInfoOfThisProcess() =>
            Garbedor.ServiceGuard.Lib.System.VersionInfo.GetVersion(Assembly.GetEntryAssembly());
    }
}
