/*
 * Tests the Linux memory and disk-space sensors through their full plug-in lifecycle, along with
 * the LinuxCommand runner and the credential store. WithFakeCommand controls what `free` or `df`
 * prints by putting a script first on PATH. It also returns the arguments the sensor passed, so
 * tests can check both the parsing and the command line. Some tests instead use real commands: a
 * local sshd reached over SSH, the real df and free, and local shell commands. The credential test
 * follows RSA-encrypted user and password entries through the store to the plain tuples the memory
 * sensor loads.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.SensorHelper.Linux;
using Garbedor.Infra.Shared.Messaging;
using Xunit;
using Disk = Garbedor.Infra.Sensor.Linux.DiskSpace;
using Mem = Garbedor.Infra.Sensor.Linux.Memory;

namespace Garbedor.Tests
{
    /// <summary>
    /// The Linux memory and disk-space sensors driven through their plug-in contract (Load, SetSubPeriod,
    /// MakeSample, CloseSamplePeriod, Unload) as the agent's SensorWrapper does; LinuxCommand over SSH against the local
    /// sshd on 127.0.0.2 (.ci/run); the credential path from CredentialInfoDef to a sensor's credentials.
    /// Fixed command output comes from fake `free`/`df` scripts put first on PATH, which is process-wide: hence the collection.
    /// </summary>
    [Collection("AgentConsole")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public class LinuxSensorTests
    {
        /// <summary>
        /// These are the account and host of the local sshd, and they are used both directly and
        /// through the encrypted credential path.
        /// </summary>
        private const string SshHost = "127.0.0.2", SshUser = "garbedor", SshPassword = "garbedor-test";

        // Garbedor.Infra.Sensor.Linux.Memory/…/Constants/ResultCode.cs and Garbedor.Infra.Sensor.Linux.DiskSpace/…/ResultCode.cs (internal enums)
        private const short MemOK = 0, MemAuthenticationError = 11004, MemUnexpectedEmptyResult = 11006, MemFreeTooLowWarning = 11010,
            MemFreeTooLowError = 11011, MemUsedTooHighWarning = 11012, MemUsedTooHighError = 11013, MemParseError = 11014, MemInvalidTotal = 11015;
        /// <summary>
        /// These values mirror the sensors' internal ResultCode enums and must be kept in step with
        /// them.
        /// </summary>
        private const short DiskOK = 0, DiskUnexpectedEmptyResult = 10806, DiskFreeTooLowWarning = 10810, DiskFreeTooLowError = 10811;

        // total 1000, used 700 (70 %), free 100 (10 %), buff/cache 200 (20 %)
        private const string FreeOutput =
            "               total        used        free      shared  buff/cache   available\n" +
            "Mem:            1000         700         100           5         200         250\n" +
            "Swap:           2047           0        2047\n";

        // total 10000 MB, free 1500 MB (15 %)
        private const string DfOutput =
            "Filesystem     1M-blocks  Used Available Use% Mounted on\n" +
            "/dev/sda1         10000M 8500M     1500M  85% /my data\n";

        /// <summary>
        /// Here df puts a long device name on a line of its own, with the numbers on the next line.
        /// The parser must join the two lines. The figures match DfOutput, so the same assertions
        /// hold.
        /// </summary>
        private const string DfWrappedOutput =
            "Filesystem                                         1M-blocks  Used Available Use% Mounted on\n" +
            "/dev/mapper/a-very-long-volume-group-name-with-a-long-logical-volume\n" +
            "                                                      10000M 8500M     1500M  85% /my data\n";

        /// <summary>Runs body with an executable script `name` first on PATH that prints output; returns the arguments it got, '|'-separated.</summary>
        private static string WithFakeCommand(string name, string output, Action body)
        {
            // A throwaway directory holds both the script and the file where the script records
            // its arguments.
            string dir = Directory.CreateTempSubdirectory("garbedor-fake-").FullName;
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            string args = Path.Combine(dir, "args");
            try
            {
                string script = Path.Combine(dir, name);
                // printf writes each argument followed by '|' into the args file. The quoted
                // heredoc ('EOF') prints output with no shell expansion of $ or backticks. The
                // output must end in a newline so that EOF sits on its own line; every constant
                // used here does.
                File.WriteAllText(script, $"#!/bin/sh\nprintf '%s|' \"$@\" > '{args}'\ncat <<'EOF'\n{output}EOF\n");
                // Only the owner needs execute permission, since the test process runs the script
                // itself.
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // Prepending the directory makes this script win the PATH lookup over the real
                // command.
                Environment.SetEnvironmentVariable("PATH", dir + ":" + oldPath);
                body();
                // The result is null when the script never ran. The args file is read here, before
                // finally deletes the directory.
                return File.Exists(args) ? File.ReadAllText(args) : null;
            }
            finally
            {
                // PATH is process-wide, so it is restored even if body throws. Otherwise later
                // tests would keep calling the fake command.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Runs Load, SetSubPeriod, MakeSample, CloseSamplePeriod and Unload in order. By default
        /// there are no credentials and an empty address, which the fake-free tests rely on to run
        /// `free` on this machine.
        /// </summary>
        private static (string Status, Mem.SensorSnapshot Snapshot, Mem.SensorResult Result) RunMemory(
            Mem.LinuxMemorySensorDefinition definition, List<Tuple<string, string>> credentials = null, string address = "")
        {
            var sensor = new Mem.LinuxMemorySensor();
            sensor.Load(definition, credentials, address);
            sensor.SetSubPeriod(1);
            sensor.MakeSample(out string status, out Mem.SensorSnapshot snapshot, TimeSpan.Zero);
            Mem.SensorResult result = sensor.CloseSamplePeriod();
            sensor.Unload();
            return (status, snapshot, result);
        }

        /// <summary>
        /// Same lifecycle as RunMemory, always with no credentials and an empty address.
        /// </summary>
        private static (string Status, Disk.SensorSnapshot Snapshot, Disk.SensorResult Result) RunDisk(Disk.LinuxDiskSpaceSensorDefinition definition)
        {
            var sensor = new Disk.LinuxDiskSpaceSensor();
            sensor.Load(definition, null, "");
            sensor.SetSubPeriod(1);
            sensor.MakeSample(out string status, out Disk.SensorSnapshot snapshot, TimeSpan.Zero);
            Disk.SensorResult result = sensor.CloseSamplePeriod();
            sensor.Unload();
            return (status, snapshot, result);
        }

        /// <summary>
        /// From FreeOutput, free is 100 / 1000 = 10 % and used is 700 / 1000 = 70 %. Thus a free
        /// warning of 20 trips (10 &lt; 20) and an error of 15 also trips. A used warning of 60
        /// trips (70 &gt; 60), and so does an error of 65.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, null, "OK", MemOK)]
        [InlineData(5, 1, 80, 90, "OK", MemOK)]              // free 10 % is not below 5/1, used 70 % not above 80/90
        [InlineData(20, null, null, null, "WARNING", MemFreeTooLowWarning)]
        [InlineData(20, 15, null, null, "ERROR", MemFreeTooLowError)]
        [InlineData(null, null, 60, null, "WARNING", MemUsedTooHighWarning)]
        [InlineData(null, null, 60, 65, "ERROR", MemUsedTooHighError)]
        public void Memory_parses_free_output_and_applies_its_levels(int? freeWarning, int? freeError, int? usedWarning, int? usedError, string status, short code)
        {
            var definition = new Mem.LinuxMemorySensorDefinition
            {
                WarningLevel = freeWarning, ErrorLevel = freeError, UsedMemoryWarningLevel = usedWarning, UsedMemoryErrorLevel = usedError
            };
            (string Status, Mem.SensorSnapshot Snapshot, Mem.SensorResult Result) run = default;
            // The lambda stores the sensor outcome in the captured run, because WithFakeCommand
            // returns only the recorded arguments.
            string args = WithFakeCommand("free", FreeOutput, () => run = RunMemory(definition));

            // "-m|" means `free` was called with the single argument -m.
            Assert.Equal("-m|", args);
            Assert.Equal(status, run.Status);
            Assert.Equal(code, run.Snapshot.ResultCode);
            Assert.Equal(code, run.Result.ResultCode);
            Assert.Equal((1000L, 100L, 700L, 200L), (run.Snapshot.TotalMemory, run.Snapshot.FreeMemory, run.Snapshot.UsedMemory, run.Snapshot.CacheMemory));
            Assert.Equal((1000L, 100L, 700L, 200L), (run.Result.TotalMemory, run.Result.FreeMemory, run.Result.UsedMemory, run.Result.CacheMemory));
            // The storage-period entry at 1 carries the same free figure as the period result.
            Assert.Equal(100L, run.Result.StoragePeriodResults[1].FreeMemory);

            var server = new Mem.LinuxMemorySensorServer();
            string Percent(Mem.DataFeed feed) => server.GetSnapshotValue(definition, (short)feed, run.Snapshot);
            // Percentages are computed against the 1000 total, for example cache 200 / 1000 =
            // "20". They are rendered as whole numbers.
            Assert.Equal(("10", "70", "20"), (Percent(Mem.DataFeed.FreeMemoryPercentage), Percent(Mem.DataFeed.UsedMemoryPercentage), Percent(Mem.DataFeed.CacheMemoryPercentage)));
            Assert.Equal("10", server.GetDataFeedValue(definition, (short)Mem.DataFeed.FreeMemoryPercentage, run.Result));
        }

        /// <summary>
        /// The rows cover no output at all, a header without a Mem line, non-numeric fields and a
        /// zero total. Each must give the ERROR status with its own code.
        /// </summary>
        [Theory]
        [InlineData("", MemUnexpectedEmptyResult)]
        [InlineData("               total        used        free\n", MemUnexpectedEmptyResult)]
        [InlineData("               total        used        free      shared  buff/cache   available\nMem:  lots  some  few  0  x  y\n", MemParseError)]
        [InlineData("               total        used        free      shared  buff/cache   available\nMem:  0  0  0  0  0  0\n", MemInvalidTotal)]
        public void Memory_reports_unusable_free_output_as_an_error(string output, short code)
        {
            (string Status, Mem.SensorSnapshot Snapshot, Mem.SensorResult Result) run = default;
            WithFakeCommand("free", output, () => run = RunMemory(new Mem.LinuxMemorySensorDefinition { WarningLevel = 20 }));

            Assert.Equal("ERROR", run.Status);
            Assert.Equal(code, run.Snapshot.ResultCode);
            Assert.Equal(code, run.Result.ResultCode);
        }

        /// <summary>
        /// From DfOutput, free is 1500 / 10000 = 15 %. A warning of 20 trips (15 &lt; 20), an error
        /// of 16 also trips, and levels of 10 and 5 do not.
        /// </summary>
        [Theory]
        [InlineData(DfOutput, null, null, "OK", DiskOK)]
        [InlineData(DfOutput, 10, 5, "OK", DiskOK)]            // free 15 % is not below 10/5
        [InlineData(DfOutput, 20, null, "WARNING", DiskFreeTooLowWarning)]
        [InlineData(DfOutput, 20, 16, "ERROR", DiskFreeTooLowError)]
        [InlineData(DfWrappedOutput, null, null, "OK", DiskOK)]
        [InlineData(DfWrappedOutput, 20, null, "WARNING", DiskFreeTooLowWarning)]
        [InlineData(DfWrappedOutput, 20, 16, "ERROR", DiskFreeTooLowError)]
        public void Disk_parses_df_output_and_applies_its_levels(string output, int? warning, int? error, string status, short code)
        {
            var definition = new Disk.LinuxDiskSpaceSensorDefinition { FileSystem = "/my data", DiskFreeWarningLevel = warning, DiskFreeErrorLevel = error };
            (string Status, Disk.SensorSnapshot Snapshot, Disk.SensorResult Result) run = default;
            string args = WithFakeCommand("df", output, () => run = RunDisk(definition));

            // The mount point with its space arrives as one argument, followed by -BM.
            Assert.Equal("/my data|-BM|", args);
            Assert.Equal(status, run.Status);
            Assert.Equal(code, run.Snapshot.ResultCode);
            Assert.Equal(code, run.Result.ResultCode);
            Assert.Equal((10000L, 1500L, 15f), (run.Snapshot.TotalDiskSpace, run.Snapshot.FreeDiskSpace, run.Snapshot.FreeDiskSpacePercent));
            Assert.Equal((10000L, 1500L, 15f), (run.Result.TotalDiskSpace, run.Result.FreeDiskSpace, run.Result.FreeDiskSpacePercent));
            // Feed 1 gives the free percentage, 15, rendered without decimals.
            Assert.Equal("15", new Disk.LinuxDiskSpaceSensorServer().GetDataFeedValue(definition, 1, run.Result));
        }

        [Fact]
        public void Disk_reports_empty_df_output_and_a_missing_path_as_UnexpectedEmptyResult()
        {
            (string Status, Disk.SensorSnapshot Snapshot, Disk.SensorResult Result) run = default;
            // This first case uses a fake df that prints nothing. The later cases run after PATH
            // is restored, so they use the real df.
            WithFakeCommand("df", "", () => run = RunDisk(new Disk.LinuxDiskSpaceSensorDefinition { FileSystem = "/" }));
            Assert.Equal(("ERROR", DiskUnexpectedEmptyResult), (run.Status, run.Snapshot.ResultCode));

            // the real df: a path that does not exist prints only to stderr
            run = RunDisk(new Disk.LinuxDiskSpaceSensorDefinition { FileSystem = "/no/such/garbedor/path" });
            Assert.Equal(("ERROR", DiskUnexpectedEmptyResult), (run.Status, run.Result.ResultCode));

            // The real df on the root file system must parse to positive sizes.
            run = RunDisk(new Disk.LinuxDiskSpaceSensorDefinition { FileSystem = "/" });
            Assert.Equal(("OK", DiskOK), (run.Status, run.Result.ResultCode));
            Assert.True(run.Result.TotalDiskSpace > 0 && run.Result.FreeDiskSpace > 0);
        }

        [Fact]
        public void LinuxCommand_over_ssh_runs_commands_and_tells_wrong_password_from_unreachable_host()
        {
            using (var good = new LinuxCommand(5))
            using (var wrong = new LinuxCommand(5))
            {
                // The literal address resolves to itself, which IPAddressResolved confirms.
                LinuxCommandResult ok = good.ExecuteCommand("echo hello", SshHost, SshUser, SshPassword);
                Assert.True(ok.Success, ok.ErrorMessage);
                Assert.Equal(LinuxCommandResultCode.OK, ok.ResultCode);
                Assert.Equal("hello\n", ok.CommandResult);
                Assert.Equal(SshHost, ok.IPAddressResolved);

                // while the first command's session is open, another password for the same host and user gets its own client
                LinuxCommandResult denied = wrong.ExecuteCommand("echo hello", SshHost, SshUser, "not-the-password");
                Assert.False(denied.Success);
                Assert.Equal(LinuxCommandResultCode.AuthenticationError, denied.ResultCode);

                // The first object still works after the failed login on the same host and user.
                Assert.Equal("again\n", good.ExecuteCommand("echo again", SshHost, SshUser, SshPassword).CommandResult);
                // the same command object sent to another host connects there (nothing listens), not through the first host's session
                Assert.Equal(LinuxCommandResultCode.ConnectionError, good.ExecuteCommand("echo again", "127.0.0.3", SshUser, SshPassword).ResultCode);
            }

            using (var unreachable = new LinuxCommand(2))
            {
                var watch = Stopwatch.StartNew();
                LinuxCommandResult refused = unreachable.ExecuteCommand("echo hello", "127.0.0.3", SshUser, SshPassword);
                Assert.False(refused.Success);
                Assert.Equal(LinuxCommandResultCode.ConnectionError, refused.ResultCode);
                // The bound checks that a refused connection fails promptly instead of waiting far
                // beyond the timeout given to the constructor.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), watch.Elapsed.ToString());
            }
        }

        [Fact]
        public void Credentials_encrypted_with_the_agents_public_key_reach_the_sensor_in_plain_text()
        {
            // A new store supplies its RSA public key as base64 exponent and modulus in
            // CredentialStoreInfo.
            CredentialStore store = CredentialStore.Create();
            CredentialStoreInfo info = store.GetCredentialStoreInfo();

            // what the collector does with the agent's CredentialStoreInfo
            string Encrypt(string text)
            {
                using var rsa = RSA.Create();
                rsa.ImportParameters(new RSAParameters { Exponent = Convert.FromBase64String(info.RsaExponent), Modulus = Convert.FromBase64String(info.RsaModulus) });
                // Encryption uses OAEP with SHA-1 padding and only the public key, so only the
                // store can recover the plain text.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA1));
            }
            var def = new CredentialInfoDef { EncryptedUid = Encrypt(SshUser), EncryptedPwd = Encrypt(SshPassword) };
            // The encrypted password must differ from the plain password, so the store cannot pass
            // the value through unchanged.
            Assert.NotEqual(SshPassword, def.EncryptedPwd);

            store.AddOrUpdateServerCredentialInfo(new KeyValuePair<string, CredentialInfoDef>("key", def));
            Assert.True(store.CredentialInfoIsPresent("key"));
            // Asking by key returns (user, password) tuples decrypted to plain text, in the form
            // RunMemory passes to Load.
            List<Tuple<string, string>> credentials = store.GetSetOfCredentialInfosForSensor(["key"]);
            Assert.Equal([Tuple.Create(SshUser, SshPassword)], credentials);

            // as the agent does: the sensor loaded with these credentials for the SSH host reads this machine's memory
            var run = RunMemory(new Mem.LinuxMemorySensorDefinition { Timeout = 10 }, credentials, SshHost);
            // The failure message shows the code and error text, so an SSH or parse failure is
            // told apart from a level problem.
            Assert.True(run.Status == "OK", $"{run.Status} {run.Snapshot.ResultCode} {run.Snapshot.ErrorMessage}");
            Assert.Equal(MemOK, run.Result.ResultCode);
            Assert.Equal(SshHost, run.Result.IPAddressResolved);
            // The sshd runs on this machine, so the total read over SSH must equal the local `free
            // -m` total.
            Assert.Equal(LocalTotalMemoryMb(), run.Result.TotalMemory);
            Assert.True(run.Result.FreeMemory > 0 && run.Result.UsedMemory > 0);

            // and a wrong password from the same path gives the sensor's authentication error
            store.AddOrUpdateServerCredentialInfo(new KeyValuePair<string, CredentialInfoDef>("key",
                new CredentialInfoDef { EncryptedUid = Encrypt(SshUser), EncryptedPwd = Encrypt("not-the-password") }));
            // Re-adding under the same key replaces the entry, so this run loads the wrong
            // password through the same path.
            run = RunMemory(new Mem.LinuxMemorySensorDefinition { Timeout = 10 }, store.GetSetOfCredentialInfosForSensor(["key"]), SshHost);
            Assert.Equal(("ERROR", MemAuthenticationError), (run.Status, run.Result.ResultCode));
        }

        [Fact]
        public void LinuxCommand_runs_a_local_command_with_its_quotes_and_ends_it_at_the_timeout()
        {
            using var local = new LinuxCommand(1);
            // The two spaces survive only if the quotes are honoured as a shell would, rather than
            // the command being split on spaces.
            Assert.Equal("a  b\n", local.ExecuteCommand("echo \"a  b\"", "", null, null).CommandResult);

            // The sleep outlasts the timeout given to the constructor, so ExecuteTimeout is
            // expected.
            Assert.Equal(LinuxCommandResultCode.ExecuteTimeout, local.ExecuteCommand("sleep 7.5", "", null, null).ResultCode);
            // In /proc cmdline the arguments are NUL-separated. The odd duration matches only this
            // test's process and must show that it no longer runs after the timeout.
            Assert.DoesNotContain(Process.GetProcessesByName("sleep"), p => File.ReadAllText($"/proc/{p.Id}/cmdline") == "sleep\07.5\0");
        }

        /// <summary>
        /// Runs the real `free -m` and takes the second whitespace-separated field of the Mem line
        /// as the total in MB. It returns long? so it compares directly with the result's
        /// TotalMemory.
        /// </summary>
        private static long? LocalTotalMemoryMb()
        {
            using var free = Process.Start(new ProcessStartInfo("free", "-m") { RedirectStandardOutput = true });
            string output = free.StandardOutput.ReadToEnd();
            free.WaitForExit();
            return long.Parse(output.Split('\n')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        }
    }
}
