/*
 * Runs the WMI and performance-counter sensors and their actions by assembly and class name,
 * answering their queries from JSON that the test writes to a temporary file. Each test first
 * creates a StandInData, whose constructor writes the JSON and points an environment variable at
 * the file. Sensor or Action then loads the class through the wrappers. When the test ends,
 * disposing StandInData clears the variable and deletes the file. Snapshots come back as JSON
 * text, and the tests read their R, V and E properties.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbedor.Infra.Agent.Sensor;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garbedor.Tests
{
    /// <summary>
    /// The WMI and performance-counter sensors and their ad-hoc actions, called through the agent's SensorWrapper and
    /// AdhocActionWrapper, over the stand-ins for WMI and performance counters (stubs/Management, stubs/PerformanceCounter)
    /// answering from a data file the test writes. The data file is named by an environment variable, hence the collection.
    /// </summary>
    [Collection("AgentConsole")]
    public class WindowsSensorTests
    {
        /// <summary>
        /// Sensor and Action append the class name to these assembly names to build the full type
        /// name passed to Initialize.
        /// </summary>
        private const string Wmi = "Garbedor.Infra.Sensor.WMI";
        private const string Perf = "Garbedor.Infra.Sensor.PerformanceCounter";

        /// <summary>
        /// Namespace, then class, each with declared property types and instance rows; the C: row
        /// (FreeSpace 25 of Size 100) and the two svchost.exe rows are what the expected values
        /// below are worked from.
        /// </summary>
        private const string WmiData = @"{ ""root\\cimv2"": {
            ""Win32_LogicalDisk"": { ""Properties"": { ""Name"": ""String"", ""FreeSpace"": ""UInt64"", ""Size"": ""UInt64"" },
                ""Instances"": [ { ""Name"": ""C:"", ""FreeSpace"": 25, ""Size"": 100 }, { ""Name"": ""D:"", ""FreeSpace"": 90, ""Size"": 100 } ] },
            ""Win32_Process"": { ""Properties"": { ""Name"": ""String"", ""ProcessId"": ""UInt32"" },
                ""Instances"": [ { ""Name"": ""svchost.exe"", ""ProcessId"": 8 }, { ""Name"": ""svchost.exe"", ""ProcessId"": 9 }, { ""Name"": ""explorer.exe"", ""ProcessId"": 12 } ] } } }";

        /// <summary>
        /// Values keyed by category, counter and instance; the four Network Interface instances
        /// feed the instance-list and NIC-name actions.
        /// </summary>
        private const string PerfData = @"{
            ""Processor"": { ""% Processor Time"": { ""_Total"": 23.5, ""0"": 31 } },
            ""Network Interface"": { ""Current Bandwidth"": { ""isatap.{1}"": 100000, ""Hyper-V"": 0, ""Intel"": 1000000000, ""Teredo"": 100000 } } }";

        private static (string Status, JsonElement Snapshot) Sample(SensorWrapper wrapper)
        {
            // Always samples slot 0; the snapshot string is parsed so callers can read single
            // properties.
            wrapper.MakeSample(0, out string status, out string snapshot, TimeSpan.Zero);
            return (status, JsonDocument.Parse(snapshot).RootElement);
        }

        private static SensorWrapper Sensor(string binary, string cls, string definition)
        {
            // A new Guid per call, so every Run builds an independent sensor with its own sampling
            // history.
            var wrapper = new SensorWrapper(Guid.NewGuid());
            wrapper.Initialize(new AssemblyContextWrapper("test"), binary, $"{binary}.{cls}", definition, null, NullLogger.Instance, out string error);
            // Initialize must report an empty error before SetDeviceAddress and Load are called;
            // otherwise the test stops here.
            Assert.Equal(string.Empty, error);
            wrapper.SetDeviceAddress("127.0.0.1");
            wrapper.Load();
            return wrapper;
        }

        private static string Action(string binary, string cls, string definition)
        {
            var wrapper = new AdhocActionWrapper(Guid.NewGuid());
            wrapper.Initialize(new AssemblyContextWrapper("test"), binary, $"{binary}.{cls}", definition, new List<Tuple<string, string>>(), NullLogger.Instance, out string error);
            Assert.Equal(string.Empty, error);
            // The result is reparsed and rewritten compactly, so the expected strings can be
            // compared without whitespace differences.
            return JsonNode.Parse(wrapper.Execute(TimeSpan.Zero))!.ToJsonString();
        }

        private static void AssertSample((string Status, JsonElement Snapshot) sample, string status, int resultCode, string value)
        {
            Assert.Equal((status, resultCode), (sample.Status, sample.Snapshot.GetProperty("R").GetInt32()));
            // A missing V and a JSON null both become null; other values are compared as text, so
            // the number 25 matches "25".
            Assert.Equal(value, sample.Snapshot.TryGetProperty("V", out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null);
        }

        [Fact]
        public void WmiSensorModes()
        {
            // The using declaration keeps the file and variable in place for every Run call until
            // the method returns.
            using var data = new StandInData("GARBEDOR_WMI_DATA", WmiData);
            (string, JsonElement) Run(string mode, string query, string type, string extra = "") =>
                Sample(Sensor(Wmi, "WMISensor", $"{{\"WMO\":\"{mode}\",\"WS\":\"{query}\",\"RVT\":\"{type}\",\"DE\":\"d\",\"DN\":\"n\"{extra}}}"));
            const string freeSpace = "SELECT Name,FreeSpace FROM Win32_LogicalDisk WHERE Name='C:'";

            AssertSample(Run("VALUE", freeSpace, "ULong", ",\"WVP\":\"FreeSpace\""), "OK", 0, "25");
            // Adding WL1 of 30 turns the same value 25 into WARNING; with EL1 of 26 added as well,
            // the next line expects ERROR.
            AssertSample(Run("VALUE", freeSpace, "ULong", ",\"WVP\":\"FreeSpace\",\"WL1\":30"), "WARNING", 10522, "25");
            AssertSample(Run("VALUE", freeSpace, "ULong", ",\"WVP\":\"FreeSpace\",\"WL1\":30,\"EL1\":26"), "ERROR", 10520, "25");
            AssertSample(Run("VALUE", freeSpace, "Integer", ",\"WVP\":\"FreeSpace\""), "ERROR", 10505, null); // UInt64 is no Integer
            // Two svchost.exe rows give the count 2, and WL2 of 1 turns that into WARNING.
            AssertSample(Run("COUNT", "SELECT * FROM Win32_Process WHERE Name = 'svchost.exe'", "Integer", ",\"WL2\":1"), "WARNING", 10523, "2");
            AssertSample(Run("EXISTS", "SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'", "Integer"), "OK", 0, "1");
            // EXISTS yields 1 or 0 and stays OK in both cases.
            AssertSample(Run("EXISTS", "SELECT * FROM Win32_Process WHERE Name = 'notepad.exe'", "Integer"), "OK", 0, "0");
            // FreeSpace 25 out of Size 100 yields 25.
            AssertSample(Run("PERCENT", "SELECT FreeSpace,Size FROM Win32_LogicalDisk WHERE Name='C:'", "Decimal"), "OK", 0, "25");

            var missing = Run("VALUE", "SELECT * FROM Win32_NoSuchClass", "Integer", ",\"WVP\":\"Name\"");
            AssertSample(missing, "ERROR", 10502, null); // WMIQueryError with WMI's code for an invalid class
            Assert.Equal(unchecked((int)0x80041010), missing.Item2.GetProperty("E").GetInt32());
        }

        [Fact]
        public void WmiGetQueryResultsAction()
        {
            using var data = new StandInData("GARBEDOR_WMI_DATA", WmiData);
            // LIKE 'svc%' matches both svchost.exe rows in data order, and the numeric ProcessId
            // comes back as the string "8" or "9".
            string result = Action(Wmi, "GetQueryResultsAction", "{\"MN\":\"\",\"WS\":\"SELECT Name, ProcessId FROM Win32_Process WHERE Name LIKE 'svc%'\",\"WNS\":\"root\\\\cimv2\"}");
            Assert.Equal("{\"Result\":[{\"Name\":\"svchost.exe\",\"ProcessId\":\"8\"},{\"Name\":\"svchost.exe\",\"ProcessId\":\"9\"}]}", result);
        }

        [Fact]
        public void PerformanceCounterSensor()
        {
            using var data = new StandInData("GARBEDOR_PERFCOUNTER_DATA", PerfData);
            SensorWrapper Run(string levels) =>
                Sensor(Perf, "PerformanceCounterSensor", $"{{\"CC\":\"Processor\",\"CN\":\"% Processor Time\",\"CI\":\"_Total\"{levels}}}");

            var warning = Run(",\"WL2\":20,\"EL2\":30");
            AssertSample(Sample(warning), "UNKNOWN", 0, null); // the first NextValue only initializes the counter
            AssertSample(Sample(warning), "WARNING", 10321, "23.5");
            // Average 23.5 over a count of 1, because the initializing sample adds nothing to the
            // period.
            var result = JsonDocument.Parse(warning.CloseSamplePeriod()).RootElement;
            Assert.Equal((23.5, 1), (result.GetProperty("A").GetDouble(), result.GetProperty("C").GetInt32()));

            // EL2 of 22 is below 23.5, so the second sample is an ERROR; the first call only gets
            // past initialization.
            var error = Run(",\"WL2\":20,\"EL2\":22");
            Sample(error);
            AssertSample(Sample(error), "ERROR", 10312, "23.5");

            // An unknown counter name fails on the first sample, with no initializing step.
            var missing = Sensor(Perf, "PerformanceCounterSensor", "{\"CC\":\"Processor\",\"CN\":\"% No Such Time\",\"CI\":\"_Total\"}");
            AssertSample(Sample(missing), "ERROR", 10304, null); // PerformanceCounterNotFound
        }

        [Theory]
        [InlineData("GetCategoriesAction", "{\"DeviceAddress\":\"\"}", "{\"Names\":[\"Processor\",\"Network Interface\"]}")]
        [InlineData("GetCounterNamesAction", "{\"DeviceAddress\":\"127.0.0.1\",\"CategoryName\":\"Processor\",\"InstanceName\":\"_Total\"}", "{\"Names\":[\"% Processor Time\"]}")]
        [InlineData("GetInstancesAction", "{\"CategoryName\":\"Network Interface\"}", "{\"Names\":[\"isatap.{1}\",\"Hyper-V\",\"Intel\",\"Teredo\"]}")]
        [InlineData("GetNicNameAction", "{\"DeviceAddress\":\"\"}", "{\"NicName\":\"Intel\"}")] // no isatap/teredo, the one with bandwidth
        public void PerformanceCounterActions(string cls, string definition, string expected)
        {
            using var data = new StandInData("GARBEDOR_PERFCOUNTER_DATA", PerfData);
            Assert.Equal(expected, Action(Perf, cls, definition));
        }
    }

    /// <summary>Writes a stand-in data file and names it in the environment variable the stand-in reads.</summary>
    internal sealed class StandInData : IDisposable
    {
        private readonly string _variable;
        /// <summary>
        /// GetTempFileName already creates an empty file, before the constructor body fills it.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        public StandInData(string variable, string json)
        {
            _variable = variable;
            File.WriteAllText(_path, json);
            // The variable is set only after the file is written, so a reader never finds a
            // partial file. Because it is process-wide, it affects every test running at the same
            // time.
            Environment.SetEnvironmentVariable(variable, _path);
        }

        public void Dispose()
        {
            // The variable is cleared before the file goes, so nothing is left pointing at a
            // deleted path.
            Environment.SetEnvironmentVariable(_variable, null);
            File.Delete(_path);
        }
    }
}
