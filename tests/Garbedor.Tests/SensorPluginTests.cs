/*
 * These tests load the Linux CPU and network plug-ins by assembly and class name through
 * SensorWrapper, exchanging snapshots, results and state as JSON strings. FakeCommands redirects
 * `cat` of /proc/stat and /proc/net/dev to files whose text a test replaces between samples, so
 * counter deltas are exact. Rates need two readings, and the first sample after Load has none
 * before it. Later cases therefore serialize the state, sometimes rewrite its timestamp, and
 * deserialize it into fresh wrappers configured with other levels. Snapshot fields are read by
 * their short JSON keys through Number.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbedor.Infra.Agent.Sensor;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garbedor.Tests
{
    /// <summary>
    /// The plug-in contract of the Linux CPU and network sensors, called through the agent's SensorWrapper
    /// (Initialize/Load/SetSubPeriod+MakeSample/CloseSamplePeriod/Serialize/Deserialize/Unload), with the
    /// local `cat /proc/...` answered by a fake `cat` first on PATH. PATH is process-wide, hence the collection.
    /// </summary>
    [Collection("AgentConsole")]
    public class SensorPluginTests
    {
        private const string NetClass = "Garbedor.Infra.Sensor.Linux.Network.LinuxNetworkSensor";

        /// <summary>
        /// The test fails right away if the plug-in cannot be created, because Initialize must
        /// leave an empty error string before any sample is taken.
        /// </summary>
        private static SensorWrapper Wrapper(string binary, string cls, string definition)
        {
            var wrapper = new SensorWrapper(Guid.NewGuid());
            wrapper.Initialize(new AssemblyContextWrapper("test"), binary, cls, definition, null, NullLogger.Instance, out string error);
            Assert.Equal(string.Empty, error);
            wrapper.SetDeviceAddress("127.0.0.1");
            return wrapper;
        }

        private static SensorWrapper Cpu(string definition) =>
            Wrapper("Garbedor.Infra.Sensor.Linux.CPU", "Garbedor.Infra.Sensor.Linux.CPU.LinuxCPUSensor", definition);

        /// <summary>
        /// The sub-period defaults to 0. The snapshot string is parsed so that single properties
        /// can be checked.
        /// </summary>
        private static (string Status, JsonElement Snapshot) Sample(SensorWrapper wrapper, int subPeriod = 0)
        {
            wrapper.MakeSample(subPeriod, out string status, out string snapshot, TimeSpan.Zero);
            return (status, JsonDocument.Parse(snapshot).RootElement);
        }

        /// <summary>
        /// A missing property yields null, which tells "no value" apart from zero. A property
        /// written as JSON null would make GetDouble throw, so the null assertions rely on the key
        /// being left out.
        /// </summary>
        private static double? Number(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetDouble() : null;

        private static void AssertStatus((string Status, JsonElement Snapshot) sample, string status, int resultCode)
        {
            Assert.Equal(status, sample.Status);
            // Number reads every value as double, so the expected code is widened to match.
            Assert.Equal((double)resultCode, Number(sample.Snapshot, "R"));
        }

        [Fact]
        public void LinuxCpuSensor()
        {
            // The first reading has work 100 + 0 + 100 = 200 and a total of 1000 jiffies.
            using var cat = new FakeCommands { Stat = FakeCommands.CpuStat(100, 100, 800) };
            var cpu = Cpu("{\"T\":5}");
            cpu.Load();
            var first = Sample(cpu);
            AssertStatus(first, "UNKNOWN", 0); // no previous counters, by design
            Assert.Null(Number(first.Snapshot, "V"));

            cat.Stat = FakeCommands.CpuStat(150, 100, 950); // +50 work of +200 jiffies
            var second = Sample(cpu, 1);
            // Work rises from 200 to 250 and the total from 1000 to 1200, and 50 of 200 gives 25.0
            // percent.
            AssertStatus(second, "OK", 0);
            Assert.Equal(25.0, Number(second.Snapshot, "V"));
            var result = JsonDocument.Parse(cpu.CloseSamplePeriod()).RootElement;
            // The closed period holds one sample, so both the "V" and "A" values are 25 and "C" is
            // 1.
            Assert.Equal((25.0, 25.0, 1.0), (Number(result, "V")!.Value, Number(result, "A")!.Value, Number(result, "C")!.Value));
            Assert.Equal(25.0, result.GetProperty("SPR").GetProperty("1").GetDouble()); // SetSubPeriod(1)

            cat.Stat = FakeCommands.CpuStat(100, 100, 800); // counters lower than before (reset/wrap): no negative load
            Assert.Equal(25.0, Number(Sample(cpu).Snapshot, "V"));

            cpu.Serialize(out _, out string state, out _);
            // The stored total of 1000 shows that the lowered reading replaced the counters, even
            // though the reported value stayed at 25.
            Assert.Equal(1000, JsonNode.Parse(state)!["LastTotalJiffCount"]!.GetValue<long>());
            // Each resumed wrapper starts from work 200 and total 1000, so this reading again
            // gives 25. A warning level of 20 is exceeded, an error level of 24 is exceeded, and a
            // warning level of 30 is not.
            cat.Stat = FakeCommands.CpuStat(150, 100, 950);
            foreach (var (definition, status, code) in new[] { ("{\"WL1\":20}", "WARNING", 10910), ("{\"WL1\":20,\"EL1\":24}", "ERROR", 10911), ("{\"WL1\":30}", "OK", 0) })
            {
                var resumed = Cpu(definition);
                resumed.Deserialize(state, false); // continues from the stored counters: the first sample has a value
                var sample = Sample(resumed);
                AssertStatus(sample, status, code);
                Assert.Equal(25.0, Number(sample.Snapshot, "V"));
                // Unload returns the final snapshot JSON, and it carries the same code as the
                // sample.
                Assert.Equal(code, Number(JsonDocument.Parse(resumed.Unload()).RootElement, "R"));
            }
        }

        [Fact]
        public void LinuxNetworkSensor()
        {
            using var cat = new FakeCommands { NetDev = FakeCommands.NetDevLo(1000, 10, 3000, 30) };
            var net = Wrapper("Garbedor.Infra.Sensor.Linux.Network", NetClass, "{\"NI\":\"lo\"}");
            net.Load();
            var first = Sample(net);
            AssertStatus(first, "UNKNOWN", 0);
            // "TBR" reflects the raw received-bytes counter of 1000 as it stands. The rate key is
            // absent because there is no earlier reading to compare with.
            Assert.Equal(1000, Number(first.Snapshot, "TBR"));
            Assert.Null(Number(first.Snapshot, "KBTS"));
            net.Serialize(out _, out string state, out _);

            // Resumes from the state as if the last sample was 10 s ago.
            (string, JsonElement) Resume(string definition, string stored, string netDev, out SensorWrapper wrapper)
            {
                // Each call builds a new wrapper from the stored state, with its timestamp moved
                // back 10 seconds, so the next sample's rates span about 10 seconds.
                var node = JsonNode.Parse(stored)!;
                node["LastTimestampUtc"] = DateTime.UtcNow.AddSeconds(-10).ToString("o");
                wrapper = Wrapper("Garbedor.Infra.Sensor.Linux.Network", NetClass, definition);
                wrapper.Deserialize(node.ToJsonString(), false);
                cat.NetDev = netDev;
                return Sample(wrapper);
            }
            // 102400 bytes over 10 s is 10 KB/s, and 204800 bytes is 20 KB/s. The 100 and 200
            // extra packets likewise give 10 and 20 per second.
            string later = FakeCommands.NetDevLo(1000 + 102400, 10 + 100, 3000 + 204800, 30 + 200); // 10 KB/s in, 20 KB/s out

            var ok = Resume("{\"NI\":\"lo\"}", state, later, out var resumed);
            AssertStatus(ok, "OK", 0);
            Assert.Equal((10.0, 20.0, 30.0), (Number(ok.Item2, "KBRS")!.Value, Number(ok.Item2, "KBSS")!.Value, Number(ok.Item2, "KBTS")!.Value));
            Assert.Equal((10.0, 20.0, 30.0), (Number(ok.Item2, "PRS")!.Value, Number(ok.Item2, "PSS")!.Value, Number(ok.Item2, "PTS")!.Value));
            var result = JsonDocument.Parse(resumed.CloseSamplePeriod()).RootElement;
            // 103400 is the starting 1000 plus the 102400 received since.
            Assert.Equal((30.0, 103400.0), (Number(result, "KBTS")!.Value, Number(result, "TBR")!.Value));

            AssertStatus(Resume("{\"NI\":\"lo\",\"WL1\":20}", state, later, out _), "WARNING", 11110); // 30 KB/s > 20
            AssertStatus(Resume("{\"NI\":\"lo\",\"WL1\":20,\"EL1\":25}", state, later, out _), "ERROR", 11111);
            var unknown = Resume("{\"NI\":\"nosuch0\"}", state, later, out _);
            AssertStatus(unknown, "ERROR", 11112);
            Assert.Contains("nosuch0", unknown.Item2.GetProperty("EM").GetString());

            // A failed run between two good ones: the rate spans the time since the counters were last read.
            AssertStatus(Resume("{\"NI\":\"lo\"}", state, later.Replace("lo:", "lo9:"), out var afterGap), "ERROR", 11112);
            // The sleep makes the time since the failed run about 1.1 s. 100 KB over about 11.1 s
            // is roughly 9 KB/s, whereas over 1.1 s it would be near 90.
            Thread.Sleep(1100);
            cat.NetDev = later;
            Assert.InRange(Number(Sample(afterGap).Snapshot, "KBRS")!.Value, 8.0, 10.0); // 100 KB over 11 s, not over the 1 s since the failed run

            // The 32-bit received-bytes counter wraps: 999 bytes up to the wrap, 101401 after it.
            cat.NetDev = FakeCommands.NetDevLo(uint.MaxValue - 999, 10, 3000, 30);
            // A fresh wrapper reads the counter just below the 32-bit limit, and its state is then
            // resumed with a reading taken past the wrap. The difference across the wrap comes to
            // about 100 KB, which is asserted as 10 KB/s over the 10 s.
            var beforeWrap = Wrapper("Garbedor.Infra.Sensor.Linux.Network", NetClass, "{\"NI\":\"lo\"}");
            beforeWrap.Load();
            Sample(beforeWrap);
            beforeWrap.Serialize(out _, out string wrapState, out _);
            var wrapped = Resume("{\"NI\":\"lo\"}", wrapState, FakeCommands.NetDevLo(101401, 110, 3000, 30), out _);
            AssertStatus(wrapped, "OK", 0);
            Assert.Equal(10.0, Number(wrapped.Item2, "KBRS"));
        }

        /// <summary>Puts an executable `cat` first on PATH that prints the given text for /proc/stat and /proc/net/dev.</summary>
        internal sealed class FakeCommands : IDisposable
        {
            /// <summary>
            /// The fake `cat` script and its data files share this temporary folder.
            /// </summary>
            private readonly string _folder = Directory.CreateTempSubdirectory("garbedor-cat").FullName;
            /// <summary>
            /// The PATH from before the fake is installed is kept so Dispose can restore it
            /// exactly.
            /// </summary>
            private readonly string _path = Environment.GetEnvironmentVariable("PATH");

            public FakeCommands()
            {
                string script = Path.Combine(_folder, "cat");
                // The script dispatches on its first argument. The two /proc paths print the files
                // in this folder, and any other path falls through to /bin/cat. The files are read
                // on every call, so setting Stat or NetDev changes the next sample's input.
                File.WriteAllText(script, $"#!/bin/sh\ncase \"$1\" in\n/proc/stat) exec /bin/cat {_folder}/stat ;;\n/proc/net/dev) exec /bin/cat {_folder}/netdev ;;\n*) exec /bin/cat \"$@\" ;;\nesac\n");
                // Without the execute bit, the shell would not run this `cat` from PATH, and
                // lookup would fall through to the system one.
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Environment.SetEnvironmentVariable("PATH", _folder + ":" + _path);
            }

            public string Stat { set => File.WriteAllText(Path.Combine(_folder, "stat"), value); }
            public string NetDev { set => File.WriteAllText(Path.Combine(_folder, "netdev"), value); }

            /// <summary>user, system and idle jiffies; work is user+nice+system, total all columns.</summary>
            public static string CpuStat(long user, long system, long idle) =>
                $"cpu  {user} 0 {system} {idle} 0 0 0 0 0 0\ncpu0 {user} 0 {system} {idle} 0 0 0 0 0 0\nintr 1\n";

            /// <summary>
            /// The eth0 line has different counters, so the sensor has to pick lo by name.
            /// </summary>
            public static string NetDevLo(long rxBytes, long rxPackets, long txBytes, long txPackets) =>
                "Inter-|   Receive                                                |  Transmit\n" +
                " face |bytes    packets errs drop fifo frame compressed multicast|bytes    packets errs drop fifo colls carrier compressed\n" +
                $"    lo: {rxBytes} {rxPackets} 0 0 0 0 0 0 {txBytes} {txPackets} 0 0 0 0 0 0\n  eth0: 5 1 0 0 0 0 0 0 7 1 0 0 0 0 0 0\n";

            public void Dispose()
            {
                // PATH is restored before the folder is deleted, so no later lookup goes through
                // the removed directory.
                Environment.SetEnvironmentVariable("PATH", _path);
                Directory.Delete(_folder, true);
            }
        }
    }
}
