/*
 * Each test builds a sensor definition, drives the sensor through one sample cycle and checks the
 * status string, the snapshot and the closed-period result. Files go into a per-instance temporary
 * folder with a chosen last-write time, so the age checks compare against controlled timestamps
 * rather than against when the test runs. Watch and RunSql both go through Sample, which sets
 * sub-period 1 before MakeSample and then close the period, so each result here is built from a
 * single sample. The SQL tests need a reachable database on the loopback address. The AgentWatcher
 * test only renders values deserialized from JSON.
 */
using Garbedor.Infra.Shared;
using Garbedor.Shared.Messaging;
using Xunit;
using AW = Garbedor.Infra.Sensor.AgentWatcher;
using FW = Garbedor.Infra.Sensor.FileWatcher;
using Sql = Garbedor.Infra.Sensor.Sql;

namespace Garbedor.Tests
{
    /// <summary>
    /// The file watcher and SQL sensors driven through their agent-side classes as the agent's SensorWrapper
    /// calls them (Load, SetSubPeriod, MakeSample, CloseSamplePeriod), on files in a temporary folder and on the local
    /// PostgreSQL that .ci/run starts (127.0.0.1:5432, role garbedor / garbedor-test, database garbedor, table device
    /// with loads 0.5, 1.5 and 4.0) behind the SqlClient stand-in; the AgentWatcher server class rendering a result.
    /// Result codes are the file watcher's (internal) ResultCode enum.
    /// </summary>
    [Collection("AgentConsole")]
    public class FileWatcherSqlTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own folder, and
        /// Dispose removes it recursively with everything written into it.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("garbedor-fw-").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// The last-write time is set after the write because writing the content would otherwise
        /// overwrite it. It defaults to now, so only files given an explicit time trip the age
        /// levels.
        /// </summary>
        private string WriteFile(string name, string content, DateTime? lastWriteUtc = null)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            File.SetLastWriteTimeUtc(path, lastWriteUtc ?? DateTime.UtcNow);
            return path;
        }

        /// <summary>
        /// The dynamic receiver lets one helper serve both the file watcher and the SQL sensors,
        /// which expose the same method names. SetSubPeriod(1) must precede MakeSample so the
        /// sample is filed under sub-period 1, which the SQL test reads back at index 1. The out
        /// locals are typed explicitly so the returned tuple is typed as string and TSnapshot
        /// rather than dynamic.
        /// </summary>
        private static (string Status, TSnapshot Snapshot) Sample<TSnapshot>(dynamic sensor)
        {
            sensor.SetSubPeriod(1);
            string status;
            TSnapshot snapshot;
            sensor.MakeSample(out status, out snapshot, TimeSpan.Zero);
            return (status, snapshot);
        }

        /// <summary>
        /// The steps run in the agent's order: Load with the loopback device address, one sample,
        /// then CloseSamplePeriod to get the period result.
        /// </summary>
        private static (string Status, FW.SensorSnapshot Snapshot, FW.SensorResult Result) Watch(FW.FileWatcherSensorDefinition definition)
        {
            var sensor = new FW.FileWatcherSensor();
            sensor.Load(definition, null, "127.0.0.1");
            var (status, snapshot) = Sample<FW.SensorSnapshot>(sensor);
            return (status, snapshot, sensor.CloseSamplePeriod());
        }

        // ---------------------------------------------------------------- file watcher

        [Fact]
        public void File_watcher_reports_count_size_and_time_of_a_local_file()
        {
            // A file five minutes old is well inside the one-hour age error level, and "hello" is
            // 5 bytes, above the size level of 1, so no level trips and the code is 0.
            var written = DateTime.UtcNow.AddMinutes(-5);
            string path = WriteFile("app.txt", "hello", written);

            var run = Watch(new FW.FileWatcherSensorDefinition { FilePath = path, FileSizeTooLowErrorLevel = 1, FileUpdateTimeTooOldErrorLevelString = "01:00:00" });

            Assert.Equal(("OK", (short)0), (run.Status, run.Snapshot.ResultCode));
            Assert.Equal((1, path, 5L, written), (run.Snapshot.FileCount, run.Snapshot.FileName, run.Snapshot.FileSize.Value, run.Snapshot.FileLastWriteTimeUtc.Value));
            Assert.Equal((1, 1, path, 5L), (run.Result.SampleCount, run.Result.FileCount, run.Result.FileName, run.Result.FileSize.Value));
        }

        /// <summary>
        /// Traces against the three files written below: "*.log" matches 3 files, above the
        /// high-warning level of 2. "b.log" holds 1 byte, under 10. "old.log" is 48 hours old, past
        /// 12 hours. "missing.txt" matches nothing, under the low level of 1. "nodir" has no
        /// folder. The last row adds a 12-hour age warning on top of the size error, and the result
        /// is still the error. The optional eighth argument lets only that row set the warning
        /// level.
        /// </summary>
        [Theory]
        [InlineData("*.log", null, 2, null, null, "WARNING", (short)11523)]            // FileCountTooHighWarning (3 files)
        [InlineData("b.log", null, null, 10L, null, "ERROR", (short)11524)]            // FileSizeTooLowError
        [InlineData("old.log", null, null, null, "12:00:00", "ERROR", (short)11528)]   // FileUpdateTimeTooOldError
        [InlineData("missing.txt", 1, null, null, null, "ERROR", (short)11502)]        // FileNotFound, kept by the count limit
        [InlineData("nodir/*.log", 1, null, null, null, "ERROR", (short)11503)]        // DirectoryDoesNotExists
        [InlineData("old.log", null, null, 10L, null, "ERROR", (short)11524, "12:00:00")] // the size error outweighs an age warning
        public void File_watcher_applies_its_count_size_and_age_levels(string pattern, int? countLow, int? countHigh, long? sizeLow, string ageOld, string status, short code, string ageOldWarning = null)
        {
            // a.log and b.log take the current time from WriteFile, so only old.log can trip an
            // age level.
            WriteFile("a.log", "a");
            WriteFile("b.log", "b");
            WriteFile("old.log", "old", DateTime.UtcNow.AddDays(-2));

            var run = Watch(new FW.FileWatcherSensorDefinition
            {
                FilePath = Path.Combine(_folder, pattern), FileCountTooLowErrorLevel = countLow, FileCountTooHighWarningLevel = countHigh,
                FileSizeTooLowErrorLevel = sizeLow, FileUpdateTimeTooOldErrorLevelString = ageOld, FileUpdateTimeTooOldWarningLevelString = ageOldWarning
            });

            // The code is checked on both the snapshot and the period result, because the closed
            // period carries its own copy.
            Assert.Equal((status, code), (run.Status, run.Snapshot.ResultCode));
            Assert.Equal(code, run.Result.ResultCode);
        }

        [Fact]
        public void File_watcher_without_count_levels_clears_its_error_once_the_file_is_there()
        {
            // The same sensor instance takes both samples, so the second one shows that the
            // earlier not-found error does not persist once the file exists. With no count level
            // set, an absent file still reports not-found.
            string path = Path.Combine(_folder, "mended.txt");
            var sensor = new FW.FileWatcherSensor();
            sensor.Load(new FW.FileWatcherSensorDefinition { FilePath = path, FileCountTooLowErrorLevel = null }, null, "127.0.0.1");

            var missing = Sample<FW.SensorSnapshot>(sensor);
            WriteFile("mended.txt", "now here");
            var mended = Sample<FW.SensorSnapshot>(sensor);

            Assert.Equal(("ERROR", (short)11502, 0), (missing.Status, missing.Snapshot.ResultCode, missing.Snapshot.FileCount));
            Assert.Equal(("OK", (short)0, 1), (mended.Status, mended.Snapshot.ResultCode, mended.Snapshot.FileCount));
        }

        /// <summary>
        /// Modified times order the logs as a.log oldest, then b.log, then c.log newest. c.txt is
        /// newer still but is not matched by "*.log", so it must never be selected. With None,
        /// FileName is null and Path.GetFileName(null) returns null, which matches the null
        /// expectation.
        /// </summary>
        [Theory]
        [InlineData(FW.FileWatcherSelectOperationEnum.None, 3, null)]
        [InlineData(FW.FileWatcherSelectOperationEnum.NewestFile, 1, "c.log")]
        [InlineData(FW.FileWatcherSelectOperationEnum.OldestFile, 1, "a.log")]
        public void File_watcher_counts_the_files_a_wildcard_matches_or_selects_one(FW.FileWatcherSelectOperationEnum select, int count, string selected)
        {
            var now = DateTime.UtcNow;
            WriteFile("b.log", "b", now.AddMinutes(-2));
            WriteFile("a.log", "a", now.AddMinutes(-3));
            WriteFile("c.log", "c", now.AddMinutes(-1));
            WriteFile("c.txt", "not matched", now);

            var run = Watch(new FW.FileWatcherSensorDefinition { FilePath = Path.Combine(_folder, "*.log"), FileWatcherSelectOperation = select });

            Assert.Equal(("OK", count), (run.Status, run.Snapshot.FileCount));
            Assert.Equal(selected, Path.GetFileName(run.Snapshot.FileName));
        }

        [Theory]
        [InlineData(null, null, "OK", (short)0)]
        [InlineData(1d, null, "WARNING", (short)11542)]   // ContentScanMatchCountTooHighWarning
        [InlineData(1d, 0d, "ERROR", (short)11540)]       // ContentScanMatchCountTooHighError
        public void File_watcher_scan_counts_the_regex_matches(double? warningHigh, double? errorHigh, string status, short code)
        {
            // Two lines match "ERROR \w+", so LastValue is "2". A warning level of 1 is exceeded.
            // With an error level of 0 also exceeded, the error wins. With BlobError set, the file
            // content is kept only when the status is not OK, as the second assertion checks.
            string content = "INFO start\nERROR disk\nERROR net\n";
            var run = Watch(new FW.FileWatcherSensorDefinition
            {
                FilePath = WriteFile("app.log", content), FileWatcherContentOperation = FW.FileWatcherContentOperationEnum.Scan,
                ContentScanExpression = "ERROR \\w+", ValueTooHighWarningLevel = warningHigh, ValueTooHighErrorLevel = errorHigh, BlobError = true
            });

            Assert.Equal((status, code, "2"), (run.Status, run.Snapshot.ResultCode, run.Snapshot.LastValue));
            Assert.Equal(status == "OK" ? null : content, run.Snapshot.FileContent);
        }

        [Fact]
        public void File_watcher_scan_level_is_logged_by_the_server_whatever_the_result_type()
        {
            // The result type is set to Double, yet the rendered log is expected to carry the scan
            // count "2" and the level "1" marked Integer. The doubled escapes are there because
            // the record nests quoted text inside a JSON string.
            var definition = new FW.FileWatcherSensorDefinition
            {
                FilePath = WriteFile("app.log", "ERROR a\nERROR b\n"), FileWatcherContentOperation = FW.FileWatcherContentOperationEnum.Scan,
                ContentScanExpression = "ERROR", ValueTooHighWarningLevel = 1, ResultValueType = DataFeedDefType.Double
            };
            var run = Watch(definition);

            // Assert.Single checks that exactly one log record is produced and returns it for the
            // substring checks.
            string log = Assert.Single(new FW.FileWatcherSensorServer().GetLogRecordsForResult(definition, "127.0.0.1", run.Result, DateTime.UtcNow));

            Assert.Equal(("WARNING", (short)11542), (run.Status, run.Result.ResultCode));
            Assert.Contains("(LogCSWH,(#SV,\\\"2\\\"", log);
            Assert.Contains("(#SV,\\\"1\\\",\\\"Integer\\\"", log);
        }

        [Theory]
        [InlineData(null, "OK", (short)0)]
        [InlineData(40d, "WARNING", (short)11546)]   // ValueTooHighWarning
        public void File_watcher_reads_a_value_with_the_default_operation(double? tooHigh, string status, short code)
        {
            // The trailing newline in the file is ignored, and 42.5 is read. A too-high warning
            // level of 40 is below 42.5, so that row warns, while null leaves it OK.
            var definition = new FW.FileWatcherSensorDefinition
            {
                FilePath = WriteFile("value.txt", "42.5\n"), FileWatcherContentOperation = FW.FileWatcherContentOperationEnum.Value,
                ValueTooHighWarningLevel = tooHigh
            };

            var run = Watch(definition);

            Assert.Equal((status, code, "42.5"), (run.Status, run.Snapshot.ResultCode, run.Snapshot.LastValue));
            // With one sample, the last value and the average are the same 42.5, and data feed
            // index 1 returns it as well.
            Assert.Equal(("42.5", "42.5"), (run.Result.LastValue, run.Result.Avg));
            Assert.Equal("42.5", new FW.FileWatcherSensorServer().GetDataFeedValue(definition, 1, run.Result));
        }

        // ---------------------------------------------------------------- SQL through the SqlClient stand-in

        private const string ConnectionString = "Data Source=%DEVICE%;Initial Catalog=garbedor;Persist Security Info=True;User ID=%USER%;Password=%PASSWORD%";

        /// <summary>
        /// The two fields are named after the column aliases count and avgload, in that order. The
        /// connection string itself holds only percent-delimited tokens for device, user and
        /// password, while the address and the credential pair are passed to Load.
        /// </summary>
        private static Sql.SensorDefinition Query(string statement) => new()
        {
            ConnectionString = ConnectionString, SqlStatement = statement,
            Fields = new() { new() { Name = "count", Type = DataFeedDefType.Integer }, new() { Name = "avgload", Type = DataFeedDefType.Double } }
        };

        private static (string Status, Sql.SensorSnapshot Snapshot, Sql.SensorResult Result) RunSql(Sql.SensorDefinition definition, string password)
        {
            var sensor = new Sql.Sensor();
            // One credential tuple with user garbedor and the caller's password lets a test pass a
            // wrong password.
            sensor.Load(definition, new() { Tuple.Create("garbedor", password) }, "127.0.0.1");
            var (status, snapshot) = Sample<Sql.SensorSnapshot>(sensor);
            return (status, snapshot, sensor.CloseSamplePeriod());
        }

        [Fact]
        public void Sql_query_on_a_local_postgresql_table_gives_its_named_columns()
        {
            // In PostgreSQL, count(*) returns bigint, so it is cast to int. The average of 0.5,
            // 1.5 and 4.0 is 6 / 3 = 2, which gives the values "3" and "2".
            var definition = Query("select count(*)::int as count, avg(load) as avgload from device");

            var run = RunSql(definition, "garbedor-test");

            Assert.Equal("OK", run.Status);
            Assert.Equal(new[] { "3", "2" }, run.Snapshot.Values);
            Assert.Equal(new[] { "3", "2" }, Assert.Single(run.Result.Samples).Values);
            var server = new Sql.SensorServer();
            Assert.Equal(("3", "2"), (server.GetDataFeedValue(definition, 0, run.Result), server.GetDataFeedValue(definition, 1, run.Result)));
            // Index [1] is the sub-period set by Sample, so that is where the single sample's
            // values sit.
            Assert.Equal(("3", "2"), (server.GetSubPeriodValues(definition, 0, run.Result)[1], server.GetSubPeriodValues(definition, 1, run.Result)[1])); // SetSubPeriod(1)
        }

        [Theory]
        [InlineData("select count(*)::int as count, avg(load) as avgload from device", "wrong", "28P01")]   // invalid password
        [InlineData("select count(*) as count from nowhere", "garbedor-test", "42P01")]                     // undefined table
        public void Sql_failure_gives_an_error_status_with_its_reason(string statement, string password, string reason)
        {
            // Both failures come back as an ERROR status rather than an exception. The snapshot
            // message starts with the PostgreSQL SQLSTATE, and the period still records one
            // sample, with a null for each of the two fields.
            var run = RunSql(Query(statement), password);

            Assert.Equal("ERROR", run.Status);
            Assert.StartsWith(reason, run.Snapshot.ErrorMessage);
            Assert.NotEqual(0, run.Snapshot.ErrorCode);
            var sample = Assert.Single(run.Result.Samples);
            Assert.Equal("ERROR", sample.Status);
            Assert.Equal(new string[] { null, null }, sample.Values);
        }

        // ---------------------------------------------------------------- AgentWatcher (server side only)

        [Fact]
        public void AgentWatcher_renders_a_heartbeat_result_and_snapshot()
        {
            var server = new AW.AgentWatcherSensorServer();
            // Definition and result come from their short-key JSON, and the end time is fixed so
            // the rendered strings are reproducible.
            var definition = JsonEngine.FromJson<AW.SensorDefinition>("{\"W\":60,\"E\":300,\"P\":\"Warning\",\"S\":\"Error\"}");
            var result = JsonEngine.FromJson<AW.SensorResult>("{\"D\":3,\"S\":12,\"St\":\"ERROR\",\"R\":\"Expired\"}");
            var end = new DateTime(2026, 1, 2, 3, 4, 0, DateTimeKind.Utc);

            // Feed index 0 renders the "S" value 12 and index 1 renders the "D" value 3, each
            // prefixed with the end time in yyyyMMddHHmmss form.
            Assert.Equal("20260102030400:12", server.GetLastDataFeedValue(definition, 0, result, end));
            Assert.Equal("20260102030400:3", server.GetLastDataFeedValue(definition, 1, result, end));
            Assert.Equal("{\"D\":0,\"L\":2,\"M\":\"(StExp)\",\"R\":12004,\"T\":\"2026-01-02T03:04:00Z\"}", Assert.Single(server.GetLogRecordsForResult(definition, "", result, end)));
            // The snapshot path is checked separately from the result path, with a Paused reason
            // and 90 elapsed seconds rendered as an Integer value in the log.
            string log = Assert.Single(server.GetLogRecordsForSnapshot(definition, "", "WARNING", new AW.SensorSnapshot { Reason = AW.ReasonEnum.Paused, SecondsElapsed = 90 }, end));
            Assert.Contains("(LogP,(#SV,\\\"90\\\",\\\"Integer\\\",\\\"N0\\\",\\\"s\\\",\\\"none\\\",\\\"0\\\",\\\"true\\\"))", log);
        }
    }
}
