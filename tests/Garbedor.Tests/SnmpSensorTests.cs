using System.Net;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;
using Garbedor.Shared.Messaging;
using Xunit;
using Snmp = Garbedor.Infra.Sensor.SNMP;

namespace Garbedor.Tests
{
    /// <summary>
    /// The SNMP sensor and its SnmpGetTable action through the project's own SnmpLib, on the SharpSnmpLib
    /// stand-in (stubs/SharpSnmpLib), against the snmpd that .ci/run starts on 127.0.0.1:161 with
    /// stubs/SharpSnmpLib/snmpd.conf (community "public", sysLocation "garbedor-test-rack"). The sensor is driven as the
    /// agent's SensorWrapper drives it (Load, SetSubPeriod, MakeSample, CloseSamplePeriod, Serialize/Deserialize).
    /// </summary>
    [Collection("AgentConsole")]
    public class SnmpSensorTests
    {
        /// <summary>
        /// These are the standard MIB-II and host-resources object ids the snmpd answers for.
        /// </summary>
        private const string SysGroup = "1.3.6.1.2.1.1", SysDescr = "1.3.6.1.2.1.1.1.0", SysUpTime = "1.3.6.1.2.1.1.3.0",
            SysLocation = "1.3.6.1.2.1.1.6.0", Missing = "1.3.6.1.2.1.1.99.0", HrSystemProcesses = "1.3.6.1.2.1.25.1.6.0",
            IfDescr = "1.3.6.1.2.1.2.2.1.2", IfMtu = "1.3.6.1.2.1.2.2.1.4", IfOperStatus = "1.3.6.1.2.1.2.2.1.8", IfInOctets = "1.3.6.1.2.1.2.2.1.10";

        // Garbedor.Infra.Sensor.SNMP/…/ResultCode.cs (internal enum)
        private const short OK = 0, ObjectNotFound = 10406, TimeoutError = 10410, SNMPError = 10411, ValueTooLowError = 10420,
            ValueTooHighWarning = 10423, EnumValueError = 10424, EnumValueWarning = 10425, NoIntEnum = 10426;

        private static Snmp.SNMPSensorDefinition Def(string oid, string typeName = "System.Int32", DataFeedDefType resultType = DataFeedDefType.Double, Action<Snmp.SNMPSensorDefinition> set = null)
        {
            // The defaults are a v2c Get with community "public" and a 2 s timeout. Each test
            // changes only what it checks.
            var definition = new Snmp.SNMPSensorDefinition { ObjectId = oid, TypeName = typeName, ResultValueType = resultType, SNMPVersion = 2, Community = "public", SNMPTimeout = 2 };
            set?.Invoke(definition);
            return definition;
        }

        private static (string Status, Snmp.SensorSnapshot Snapshot) Sample(Snmp.SNMPSensorDefinition definition, Snmp.SNMPSensor sensor = null)
        {
            if (sensor == null)
            {
                sensor = new Snmp.SNMPSensor();
                sensor.Load(definition, null, "127.0.0.1");
                // A fresh sensor gets a sub-period before its first sample, as the wrapper would
                // give it.
                sensor.SetSubPeriod(1);
            }
            sensor.MakeSample(out string status, out Snmp.SensorSnapshot snapshot, TimeSpan.Zero);
            return (status, snapshot);
        }

        private static Dictionary<string, string> Walk(string oid, short version = 2) => Snmp.SnmpLib.GetTable("public", 2000, version, IPAddress.Loopback, oid, true);

        [Fact]
        public void SnmpLib_gets_and_walks_the_same_objects_with_v1_and_v2c()
        {
            var v1 = Walk(SysGroup, 1);
            var v2 = Walk(SysGroup, 2);

            // A v1 walk (get-next) and a v2c walk must yield the same object ids.
            Assert.Equal(v1.Keys, v2.Keys);
            Assert.All(v2.Keys, id => Assert.StartsWith(SysGroup + ".", id));
            // The walk starts at the first object under the subtree, sysDescr.
            Assert.Equal(SysDescr, v2.Keys.First());
            Assert.Equal("garbedor-test-rack", v1[SysLocation]);
            foreach (short version in new short[] { 1, 2 })
            {
                Assert.Equal("garbedor-test-rack", Snmp.SnmpLib.GetValue("public", 2000, version, IPAddress.Loopback, SysLocation));
                Assert.True(TimeSpan.TryParse(Snmp.SnmpLib.GetValue("public", 2000, version, IPAddress.Loopback, SysUpTime), out _));
            }
            // Under v2c a missing object comes back as the value "NoSuchObject", not as a failure.
            Assert.Equal("NoSuchObject", Snmp.SnmpLib.GetValue("public", 2000, 2, IPAddress.Loopback, Missing));
        }

        // Job: a Get of sysUpTime and of hrSystemProcesses.0; a high level that the value passes gives the status.
        [Fact]
        public void Sensor_gets_uptime_and_processes_and_a_passed_high_level_warns()
        {
            var uptime = Sample(Def(SysUpTime, "System.String", DataFeedDefType.TimeSpan)); // as the definition's example "6. Nebula, uptime"
            // The process count is above 1, so the high warning level is passed.
            var processes = Sample(Def(HrSystemProcesses, set: d => d.ValueTooHighWarningLevel = 1));

            Assert.Equal(("OK", OK), (uptime.Status, uptime.Snapshot.ResultCode));
            Assert.True((TimeSpan)SensorValueFactory.TimeSpan.Parse(uptime.Snapshot.LastValue).GetValue() > TimeSpan.Zero);
            Assert.Equal(("WARNING", ValueTooHighWarning), (processes.Status, processes.Snapshot.ResultCode));
            Assert.True(double.Parse(processes.Snapshot.LastValue) > 1);
        }

        // Job: a walk of the interfaces table with an index (v1: get-next), and a table sum (v2c: get-bulk).
        [Fact]
        public void Sensor_takes_a_table_row_by_index_and_sums_a_column()
        {
            // Index 0 is the first row of ifDescr, which is lo.
            var descr = Sample(Def(IfDescr, "System.String", DataFeedDefType.String, d => { d.Index = 0; d.SNMPVersion = 1; }));
            var sum = Sample(Def(IfMtu, resultType: DataFeedDefType.Long, set: d => d.SNMPOperation = Snmp.SNMPOperationEnum.TableSum));
            // Row 99 does not exist, so the sample is UNKNOWN with code OK and the level is never
            // applied.
            var noRow = Sample(Def(IfMtu, set: d => { d.Index = 99; d.ValueTooHighWarningLevel = 1; }));

            Assert.Equal(("OK", "lo"), (descr.Status, descr.Snapshot.LastValue));
            Assert.Equal(("UNKNOWN", OK), (noRow.Status, noRow.Snapshot.ResultCode));
            // The expected sum comes from a walk of the same column at the same time.
            Assert.Equal(("OK", Walk(IfMtu).Values.Sum(long.Parse).ToString()), (sum.Status, sum.Snapshot.LastValue));
        }

        // The sensor's "rate" of two objects: the second (lo's MTU) as a percentage of the first (all MTUs summed).
        [Fact]
        public void Sensor_gives_the_second_object_as_a_percentage_of_the_first_and_applies_its_low_level()
        {
            // mtus[0] is lo's MTU, the same row that SecondIndex 0 picks.
            var mtus = Walk(IfMtu).Values.Select(double.Parse).ToList();
            var run = Sample(Def(IfMtu, set: d =>
            {
                d.SNMPOperation = Snmp.SNMPOperationEnum.TableSum;
                d.ResultValueOperation = ResultValueOperationEnum.Percentage;
                (d.SecondObjectId, d.SecondIndex, d.SecondTypeName) = (IfMtu, 0, "System.Int32");
                // A share of a sum is at most 100 %, so it is always below 101 and the low error
                // level always applies.
                d.ValueTooLowErrorLevel = 101;
            }));

            Assert.Equal(("ERROR", ValueTooLowError), (run.Status, run.Snapshot.ResultCode));
            // The value is compared to 6 decimal places.
            Assert.Equal(mtus[0] / mtus.Sum() * 100, double.Parse(run.Snapshot.LastValue), 6);
        }

        // The counter rate: the first sample only remembers the counter; the next gives octets per second, which the
        // server class shows per the definition's rate unit.
        [Fact]
        public void Sensor_derives_a_counter_rate_that_the_server_shows_per_minute()
        {
            // ifInOctets is a 32-bit counter, and the rate is shown per minute.
            var definition = Def(IfInOctets, "System.UInt32", DataFeedDefType.UInteger, d =>
            {
                (d.Index, d.ResultValueOperation, d.RateUnit) = (0, ResultValueOperationEnum.Rate, RateUnitEnum.minute);
            });
            var sensor = new Snmp.SNMPSensor();
            sensor.Load(definition, null, "127.0.0.1");

            var first = Sample(definition, sensor);
            // The walk makes traffic on lo, so the counter moves between the two samples.
            Walk(SysGroup); // traffic on lo
            Thread.Sleep(3500); // snmpd keeps the interface counters for a few seconds
            var second = Sample(definition, sensor);

            Assert.Equal(("UNKNOWN", OK, null), (first.Status, first.Snapshot.ResultCode, first.Snapshot.LastValue));
            Assert.Equal(("OK", OK), (second.Status, second.Snapshot.ResultCode));
            uint perSecond = uint.Parse(second.Snapshot.LastValue);
            Assert.True(perSecond > 0);
            // The snapshot holds octets per second, and the server shows the minute rate, 60 times
            // that.
            Assert.Equal((perSecond * 60).ToString(), new Snmp.SNMPSensorServer().GetSnapshotValue(definition, 0, second.Snapshot));
        }

        // Enum levels name an id or a mapped value (any case); the error levels win; a value that is no integer is an error.
        [Theory]
        [InlineData(IfOperStatus, "1", null, "WARNING", EnumValueWarning)]
        [InlineData(IfOperStatus, "up", "UP", "ERROR", EnumValueError)]
        [InlineData(IfOperStatus, "down", "testing", "OK", OK)]
        [InlineData(SysDescr, "1", null, "ERROR", NoIntEnum)]
        public void Sensor_maps_an_enum_and_applies_its_warning_and_error_values(string oid, string warning, string error, string status, short code)
        {
            // sysDescr is read as a string with no index. The other cases read row 0 of
            // ifOperStatus as an integer.
            var definition = Def(oid, oid == SysDescr ? "System.String" : "System.Int32", oid == SysDescr ? DataFeedDefType.String : DataFeedDefType.Integer, d =>
            {
                (d.Index, d.ResultValueOperation, d.EnumMapping) = (oid == SysDescr ? null : 0, ResultValueOperationEnum.Enumeration, "1:up,2:down,3:testing");
                (d.WarningLevelEnums, d.ErrorLevelEnums) = (warning, error);
            });
            var run = Sample(definition);

            Assert.Equal((status, code), (run.Status, run.Snapshot.ResultCode));
            if (code != NoIntEnum)
            {
                // lo's value 1 maps to "up" whatever the levels are.
                Assert.Equal("up", new Snmp.SNMPSensorServer().GetSnapshotValue(definition, 0, run.Snapshot)); // lo is up
            }
        }

        // Job: an OID that doesn't exist (v1: noSuchName; v2c: a NoSuchObject value, no number) and a wrong community
        // (no answer: two tries of the definition's timeout, not a minute each).
        [Theory]
        [InlineData(Missing, (short)1, "public", ObjectNotFound)]
        [InlineData(Missing, (short)2, "public", SNMPError)]
        [InlineData(SysUpTime, (short)2, "wrong", TimeoutError)]
        public void Sensor_reports_each_failure_with_its_error_code(string oid, short version, string community, short code)
        {
            var started = DateTime.UtcNow;
            // A 1 s timeout is used, so the wrong community's two unanswered tries stay well
            // within the 5 s bound checked below.
            var run = Sample(Def(oid, "System.String", set: d => (d.SNMPVersion, d.Community, d.SNMPTimeout) = (version, community, 1)));

            Assert.Equal(("ERROR", code), (run.Status, run.Snapshot.ResultCode));
            Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 0, 5);
            if (code == ObjectNotFound)
            {
                // For a v1 noSuchName the error message is the object id.
                Assert.Equal(oid, run.Snapshot.ErrorMessage);
            }
        }

        // Job: the ad-hoc SnmpGetTable action on the system group.
        [Fact]
        public void GetTable_action_returns_the_subtree_as_oid_value_pairs()
        {
            var result = new Snmp.GetTableAction().Execute(
                new Snmp.GetTableActionDefinition { ObjectId = SysGroup, Community = "public", SnmpVersion = 2, IpAddress = "127.0.0.1", SnmpTimeout = 2 },
                null, TimeSpan.Zero, _ => { });

            Assert.Equal("garbedor-test-rack", result.Result[SysLocation]);
            Assert.All(result.Result.Keys, id => Assert.StartsWith(SysGroup + ".", id));
        }

        // Samples live in the state the agent saves as JSON between runs.
        [Fact]
        public void Saved_state_keeps_the_samples_values()
        {
            var definition = Def(HrSystemProcesses);
            var sensor = new Snmp.SNMPSensor();
            sensor.Load(definition, null, "127.0.0.1");
            sensor.SetSubPeriod(1);
            Sample(definition, sensor);
            sensor.Serialize(out Snmp.SensorResult before, out Snmp.SensorState state);

            var restored = new Snmp.SNMPSensor();
            // The state makes a JSON round trip, as the agent saves it between runs.
            restored.Deserialize(definition, null, "127.0.0.1", JsonEngine.FromJson<Snmp.SensorState>(JsonEngine.ToJson(state)));
            Snmp.SensorResult after = restored.CloseSamplePeriod();

            Assert.NotNull(before.Avg);
            // The restored sensor closes its period with the saved sample: same average and last
            // value, count 1.
            Assert.Equal((before.Avg, before.LastValue, 1), (after.Avg, after.LastValue, after.Count));
        }
    }
}
