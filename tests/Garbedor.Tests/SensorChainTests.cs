/*
 * Builds the agent's service graph through AgentProvider with a collector URL on loopback port 1.
 * It hands that graph definitions the way the collector handler would, then steps the task loop by
 * hand while draining the message-part queue. Run repeats ExecuteSync until a test's condition
 * holds over all parts seen so far or the time runs out. The assertions then read sensor status
 * changes, closed device periods and ad-hoc results from that list. The last test stores workers
 * from one provider and restores them in a fresh one, linked only through the files in the
 * settings folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Garbedor.Infra.Agent;
using Garbedor.Infra.Agent.Collector;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.Shared.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garbedor.Tests
{
    /// <summary>
    /// The sensor chain as AgentSetup joins it: Defs through the collector's message-part handler (DefsListener),
    /// the TaskHandler driving the device, sensor and ad-hoc workers, the parts read from the MessagePartQueue.
    /// Store/restore writes the machine-wide settings folder, so each test puts back every file it found there.
    /// </summary>
    [Collection("AgentConsole")]
    public class SensorChainTests : IDisposable
    {
        /// <summary>
        /// Fixed ids from G keep every run, and the store/restore round, on the same devices and
        /// sensors.
        /// </summary>
        private static readonly Guid Dev1 = G("d1"), Dev2 = G("d2"), Cpu = G("c1"), Net = G("c2"), Missing = G("c3"), BadNet = G("c4"), Action = G("a1");
        /// <summary>
        /// Each type names a plug-in binary and the sensor class inside it. MissingType's binary
        /// cannot be loaded, which the first test checks through its result code and log line.
        /// </summary>
        private static readonly SensorTypeDef CpuType = Type(G("71"), "Garbedor.Infra.Sensor.Linux.CPU", "Garbedor.Infra.Sensor.Linux.CPU.LinuxCPUSensor");
        private static readonly SensorTypeDef NetType = Type(G("72"), "Garbedor.Infra.Sensor.Linux.Network", "Garbedor.Infra.Sensor.Linux.Network.LinuxNetworkSensor");
        private static readonly SensorTypeDef MissingType = Type(G("73"), "Garbedor.Infra.Sensor.Missing", "Garbedor.Infra.Sensor.Missing.MissingSensor");
        private readonly SettingsFolder _settings = new();
        private readonly LogCapture _log = new();

        public void Dispose() => _settings.Dispose();

        /// <summary>
        /// Only the last two hex digits vary, so each tail must be exactly two hex characters for
        /// the Guid to parse.
        /// </summary>
        private static Guid G(string tail) => new($"5eb50000-0000-4000-8000-0000000000{tail}");

        /// <summary>
        /// The binary reuses the type id, and both hashes derive from it, so they stay stable and
        /// distinct per type.
        /// </summary>
        private static SensorTypeDef Type(Guid id, string binary, string cls) =>
            new() { SensorTypeId = id, Binary = new BinaryDef { Name = binary, BinaryId = id, Hash = "b" + id }, Class = cls, Hash = "t" + id };

        private static DeviceDef Device(Guid id, string address, int seconds) =>
            new() { DeviceId = id, Address = address, SampleFrequency = seconds, Hash = "h" + id };

        /// <summary>
        /// DeviceHash and SensorTypeHash are built exactly as Device and Type build theirs, so each
        /// sensor refers to the current version of its device and type. Passing another hash marks
        /// a changed definition. SamplePeriod is in milliseconds.
        /// </summary>
        private static SensorDef Sensor(Guid id, Guid device, SensorTypeDef type, string definition, int periodMs = 500, string hash = "s1") => new()
        {
            SensorId = id, DeviceId = device, DeviceHash = "h" + device, SensorTypeId = type.SensorTypeId, SensorTypeHash = type.Hash,
            Definition = definition, SensorHash = hash, SamplePeriod = periodMs, IsActive = true,
        };

        private ServiceProvider Provider(bool calibrate = true)
        {
            // The capture logger is handed in so that load failures land in _log, where the tests
            // search them.
            var provider = AgentProvider.Create("http://127.0.0.1:1", log: _log);
            if (calibrate) // the first collector answer does this in the agent
                provider.GetRequiredService<AgentServiceTime>().Calibrate(DateTime.UtcNow, TimeSpan.Zero);
            return provider;
        }

        /// <summary>Hands the defs to the collector's message-part handler, serialized as they come over the wire.</summary>
        private static void Deliver(ServiceProvider p, Defs defs) =>
            new MessagePartHandler(p.GetRequiredService<SensorWorkers>(), p.GetRequiredService<CredentialStore>(), p.GetRequiredService<StateManager>(),
                p.GetRequiredService<IPipe>(), NullLogger.Instance).HandleMessageParts(new[] { new SerializedMessagePart(defs) });

        /// <summary>Drives the TaskHandler and reads the queue as the collector handler does, until done or the time is up.</summary>
        private static List<IMessagePart> Run(ServiceProvider p, Func<List<IMessagePart>, bool> done, int seconds = 20)
        {
            // The handler is started once and then stepped with ExecuteSync every 100 ms from the
            // test thread.
            var task = p.GetRequiredService<ITaskHandler>();
            var queue = p.GetRequiredService<MessagePartQueue>();
            var seen = new List<IMessagePart>();
            task.Start();
            // The condition is checked before every round, so the loop stops as soon as it holds.
            // On timeout the parts seen are still returned, letting the asserts name what is
            // missing.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(seconds) && !done(seen);)
            {
                task.ExecuteSync();
                Thread.Sleep(100);
                // Parts are taken with Normal status and turned back into typed parts. Clearing
                // the queue afterwards leaves the next round only new parts.
                seen.AddRange(queue.GetMessagePartsToBeTransmitted(CollectorHandler.StatusToCommunicate.Normal, p.GetRequiredService<SensorWorkers>(),
                    MessagingDateTime.Now, false, false, NullLogger.Instance).Select(m => m.GetMessagePart()));
                queue.Clear();
            }
            return seen;
        }

        /// <summary>
        /// A status change carries a map keyed by sensor; only changes for this sensor are kept and
        /// read under its own key.
        /// </summary>
        private static IEnumerable<StatusInfo> Statuses(List<IMessagePart> parts, Guid sensor) =>
            parts.OfType<SensorStatusChange>().Where(c => c.SensorId == sensor).Select(c => c.StatusInfos[sensor]);

        /// <summary>
        /// The default empty inSnapshot matches any snapshot, since every string contains the empty
        /// string.
        /// </summary>
        private static bool Has(List<IMessagePart> parts, Guid sensor, string status, string inSnapshot = "") =>
            Statuses(parts, sensor).Any(s => s.Status == status && s.Snapshot.Contains(inSnapshot));

        private static DeviceResultPart Closed(List<IMessagePart> parts, Guid device, params Guid[] sensors) =>
            parts.OfType<DeviceResultPart>().FirstOrDefault(r => r.DeviceId == device // a period closed before a sensor's first sample has "" for it
                && sensors.All(s => !string.IsNullOrEmpty(r.Results.GetValueOrDefault(s))));

        [Fact]
        public void DefsRunThroughSensorsAndAdhocActionIntoTheQueue()
        {
            // Plug-ins are looked for next to the entry assembly, so the sensor DLLs must be
            // present there for this test.
            var entryFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()!.Location)!;
            Assert.True(File.Exists(Path.Combine(entryFolder, "Garbedor.Infra.Sensor.Linux.CPU.dll")), $"plug-ins are loaded from {entryFolder}");
            using var provider = Provider();
            // The ad-hoc action reuses the network plug-in's binary with another class inside it.
            var getInterfaces = new AdhocActionTypeDef { AdhocActionTypeId = G("74"), Binary = NetType.Binary, Class = "Garbedor.Infra.Sensor.Linux.Network.Adhoc.GetInterfacesAction", Hash = "at1" };
            // ResetAll replaces whatever the agent held. Both devices sample every 2 s. Missing
            // has a type that cannot load, and BadNet names an interface that does not exist, so
            // the run covers OK, ERROR and unsupported results.
            Deliver(provider, new Defs
            {
                ResetAll = true,
                Devices = new() { Device(Dev1, "127.0.0.1", 2), Device(Dev2, "localhost", 2) },
                SensorTypes = new() { CpuType, NetType, MissingType },
                Sensors = new()
                {
                    Sensor(Cpu, Dev1, CpuType, "{\"T\":30}"), Sensor(Net, Dev1, NetType, "{\"NI\":\"lo\",\"T\":30}"),
                    Sensor(Missing, Dev1, MissingType, "{}"), Sensor(BadNet, Dev2, NetType, "{\"NI\":\"nosuch0\",\"T\":30}"),
                },
                AdhocActionTypes = new() { getInterfaces },
                AdhocActions = new() { new AdhocActionDef { AdhocActionId = Action, AdhocActionTypeId = getInterfaces.AdhocActionTypeId, AdhocActionTypeHash = "at1", AdhocActionHash = "a1", NeededCredentialKeys = new(), Definition = "{\"DeviceAddress\":\"127.0.0.1\"}" } },
            });

            // Waits for every outcome at once: CPU and network OK with values, the bad interface
            // in error, the ad-hoc result, and a closed period on each device carrying all its
            // listed sensors' results.
            var parts = Run(provider, p => Has(p, Cpu, "OK", "\"V\":") && Has(p, Net, "OK", "\"TBR\":") && Has(p, BadNet, "ERROR")
                && p.OfType<AdhocActionResult>().Any() && Closed(p, Dev1, Cpu, Net, Missing) != null && Closed(p, Dev2, BadNet) != null);

            Assert.True(Has(parts, Cpu, "OK", "\"V\":"), "CPU load % after the second sample");
            Assert.True(Has(parts, Net, "OK", "\"TBR\":"), "network counters of lo");
            Assert.True(Has(parts, BadNet, "ERROR", "\"R\":11112"), "unknown interface");
            var adhoc = Assert.Single(parts.OfType<AdhocActionResult>());
            Assert.Equal(Action, adhoc.AdhocActionId);
            Assert.False(adhoc.IsException, adhoc.ExceptionText);
            Assert.Contains("\"lo\"", adhoc.Result);
            var dev1 = Closed(parts, Dev1, Cpu, Net, Missing);
            Assert.NotNull(dev1);
            // The period length follows the device's SampleFrequency of 2 s.
            Assert.Equal(2, dev1.Period.Length);
            Assert.Contains("\"R\":0", dev1.Results[Cpu]);
            // The unloadable sensor still gets a device result, with code 10000 and a text naming
            // the cause.
            Assert.Contains("\"R\":10000", dev1.Results[Missing]);
            Assert.Contains("Sensor type not supported", dev1.Results[Missing]);
            // The fallback text makes a missing device result fail with a readable message instead
            // of a null reference.
            Assert.Contains("\"R\":11112", Closed(parts, Dev2, BadNet)?.Results[BadNet] ?? "no device result for the second device");
            Assert.Contains(_log.Lines, l => l.Contains($"Unable to load sensor {Missing}") && l.Contains("Garbedor.Infra.Sensor.Missing"));
            provider.GetRequiredService<ITaskHandler>().Stop();
        }

        [Fact]
        public void RemovedSensorStopsAndChangedSensorReloads()
        {
            using var provider = Provider();
            var sensors = provider.GetRequiredService<SensorWorkers>();
            // Every Defs here uses ResetAll, so the second delivery describes the complete set and
            // anything left out is removed.
            Defs Defs(params SensorDef[] s) => new() { ResetAll = true, Devices = new() { Device(Dev1, "127.0.0.1", 60) }, SensorTypes = new() { CpuType, NetType }, Sensors = s.ToList() };
            Deliver(provider, Defs(Sensor(Cpu, Dev1, CpuType, "{}"), Sensor(Net, Dev1, NetType, "{\"NI\":\"lo\"}")));
            Run(provider, p => Statuses(p, Cpu).Any() && Statuses(p, Net).Any());
            // The worker is captured before the second delivery to show that the same object keeps
            // running afterwards.
            var netWorker = sensors.GetSensorWorker(Net);
            Assert.True(sensors.GetSensorWorker(Cpu)?.IsStarted);

            // Cpu is left out, and Net gets a new definition with hash s2.
            Deliver(provider, Defs(Sensor(Net, Dev1, NetType, "{\"NI\":\"nosuch1\"}", hash: "s2")));

            // Removal happens during delivery itself, with no task round in between.
            Assert.Null(sensors.GetSensorWorker(Cpu));
            Assert.Equal(new[] { Net }, sensors.GetAllSensorWorkers().Select(w => w.TaskGuid));
            Assert.True(netWorker.IsStarted);
            // The reloaded Net now looks for an interface that does not exist and reports ERROR
            // naming it.
            var parts = Run(provider, p => Has(p, Net, "ERROR"));
            Assert.True(Has(parts, Net, "ERROR", "nosuch1"), "the reloaded sensor measures with its new definition");
            provider.GetRequiredService<ITaskHandler>().Stop();
        }

        [Fact]
        public void StoredWorkersResumeFromTheirStateInANewProvider()
        {
            // A random agent name gives a memory file no other run uses, stored in the settings
            // folder as the name plus .garbedor.
            string name = "garbedor-test-" + Guid.NewGuid().ToString("N")[..8];
            SettingsEngine.SaveStringValue(SettingsEngine.GetSettingsFileName(), SettingsEngine.key.AgentName, name, SettingsEngine.Mode.PlainText);
            File.WriteAllText(Path.Combine(_settings.Path, name + ".garbedor"), string.Empty); // as an interrupted write leaves it
            // An empty memory file must restore to no workers without failing.
            using (var empty = Provider())
            {
                empty.GetRequiredService<SensorWorkers>().RestoreWorkers();
                Assert.Empty(empty.GetRequiredService<SensorWorkers>().GetAllSensorWorkers());
            }
            // Through Stat, cat sets the counters the CPU sensor reads for the rest of the test.
            using var cat = new SensorPluginTests.FakeCommands { Stat = SensorPluginTests.FakeCommands.CpuStat(100, 100, 800) };
            using (var first = Provider())
            {
                // WL1 of 10 is the level that the second reading of 25 % crosses.
                Deliver(first, new Defs { ResetAll = true, Devices = new() { Device(Dev1, "127.0.0.1", 60) }, SensorTypes = new() { CpuType }, Sensors = new() { Sensor(Cpu, Dev1, CpuType, "{\"WL1\":10}", 60000) } });
                Assert.True(Has(Run(first, p => Statuses(p, Cpu).Any()), Cpu, "UNKNOWN"), "first sample: no previous counters");
                first.GetRequiredService<ITaskHandler>().Stop();
                // StoreWorkers, called after Stop, writes the memory file whose existence is
                // checked next.
                first.GetRequiredService<SensorWorkers>().StoreWorkers(new List<string>());
            }
            Assert.True(File.Exists(Path.Combine(_settings.Path, name + ".garbedor")));

            cat.Stat = SensorPluginTests.FakeCommands.CpuStat(150, 100, 950); // +50 work of +200 jiffies: 25 %
            using var second = Provider(calibrate: false); // the memory file calibrates the service time
            var sensors = second.GetRequiredService<SensorWorkers>();
            // RestoreWorkers reads the memory file that the first provider wrote.
            sensors.RestoreWorkers();

            Assert.True(sensors.GetSensorWorker(Cpu)?.IsStarted, "restored without a definition round");
            var parts = Run(second, p => Statuses(p, Cpu).Any());
            // Exactly one status change is expected: the stored counters serve as the previous
            // sample, so the first sample here already has a value.
            var status = Assert.Single(Statuses(parts, Cpu));
            Assert.Equal("WARNING", status.Status);
            Assert.Contains("\"V\":25.0", status.Snapshot);
            // Trace: 25 % against WL1 of 10 gives WARNING with result code 10910.
            Assert.Contains("\"R\":10910", status.Snapshot);
            // No RequestDef is sent: the restored workers do not ask the collector for
            // definitions.
            Assert.Empty(parts.OfType<RequestDef>());
            second.GetRequiredService<ITaskHandler>().Stop();
        }

        /// <summary>
        /// Returns itself for every category and enables every level, so all lines from all loggers
        /// land in one queue. ConcurrentQueue is used because worker threads log while the test
        /// reads.
        /// </summary>
        private sealed class LogCapture : ILoggerProvider, ILogger
        {
            public ConcurrentQueue<string> Lines { get; } = new();
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            /// <summary>
            /// Each line holds the level, the formatted message and the exception text, so tests
            /// can search for ids and type names.
            /// </summary>
            public void Log<TState>(LogLevel level, EventId id, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
                Lines.Enqueue($"{level} {formatter(state, exception)} {exception}");
            public void Dispose() { }
        }
    }
}
