using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;

namespace Garbedor.Collector.Stub
{
    /// <summary>
    /// The collector's part of a sensor: loads a plug-in assembly from the sensors folder and calls its server class
    /// (the public type whose name ends with "SensorServer") through reflection, printing channels, values, log
    /// records and log blocks. Methods a server lacks are skipped; a failing call prints one line and never throws.
    /// </summary>
    public class SensorRenderer
    {
        private readonly string _sensorsFolder;
        private readonly Dictionary<string, Assembly> _assemblies = new();

        public SensorRenderer(string sensorsFolder)
        {
            _sensorsFolder = Path.GetFullPath(sensorsFolder ?? DefaultSensorsFolder());
            // Plug-ins go into the default context, so the shared assemblies (messaging, sensors, helper, Newtonsoft)
            // are the stand-in's own copies and the types match; whatever the default context lacks comes from the folder.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string path = Path.Combine(_sensorsFolder, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
        }

        public string SensorsFolder => _sensorsFolder;

        public static string DefaultSensorsFolder()
        {
            string agentOutput = Path.GetFullPath(Path.Combine("Garbedor.Infra.Agent", "bin", "Debug", "net10.0"));
            return Directory.Exists(agentOutput) ? agentOutput : AppContext.BaseDirectory;
        }

        /// <summary>Renders a DeviceResult part (each sensor's result) or a SensorStatusChange part; ignores the others.</summary>
        public void Render(SerializedMessagePart part, Func<Defs> readDefs)
        {
            try
            {
                if (part.Type.Name == MessagePartType.NameValue.DeviceResult)
                {
                    var result = JsonEngine.FromJson<DeviceResultPart>(part.Body);
                    var defs = readDefs();
                    DateTime periodEndUtc = result.Period.GetEndTimeUtc();
                    foreach (var entry in result.Results ?? new Dictionary<Guid, string>())
                    {
                        StatusInPeriod status = null;
                        result.Statuses?.TryGetValue(entry.Key, out status);
                        string statusNote = status == null ? "" : $" status {status.StartStatus?.Status ?? "-"}, {status.StatusChanges?.Count ?? 0} change(s)";
                        if (Find(defs, entry.Key, out SensorTypeDef type, out SensorDef sensor, out string address))
                        {
                            RenderResult($"{entry.Key} period {result.Period}{statusNote}", type.Binary?.Name, type.Class, sensor.Definition, address, entry.Value, periodEndUtc);
                        }
                    }
                }
                else if (part.Type.Name == MessagePartType.NameValue.SensorStatusChange)
                {
                    var change = JsonEngine.FromJson<SensorStatusChange>(part.Body);
                    StatusInfo info = null;
                    change.StatusInfos?.TryGetValue(change.SensorId, out info);
                    if (Find(readDefs(), change.SensorId, out SensorTypeDef type, out SensorDef sensor, out string address))
                    {
                        DateTime timestampUtc = change.TimestampUtc?.ToDateTime() ?? DateTime.UtcNow;
                        RenderSnapshot($"{change.SensorId} status {info?.Status ?? "-"}", type.Binary?.Name, type.Class, sensor.Definition, address, info?.Status, info?.Snapshot, timestampUtc);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[render] {part.Type} failed: {Describe(e)}");
            }
        }

        public void RenderResult(string label, string binary, string agentClass, string definition, string address, string resultJson, DateTime periodEndUtc)
        {
            if (string.IsNullOrEmpty(resultJson))
            {
                Console.WriteLine($"[render] {label}: no samples in the period");
                return;
            }

            Render(label, binary, agentClass, new Arguments(definition, resultJson, address, null, periodEndUtc),
                "GetDataFeedValue", "GetLastDataFeedValue", "GetLogRecordsForResult", "GetLogBlocksForResult");
        }

        public void RenderSnapshot(string label, string binary, string agentClass, string definition, string address, string status, string snapshotJson, DateTime timestampUtc)
        {
            Render(label, binary, agentClass, new Arguments(definition, snapshotJson, address, status, timestampUtc),
                "GetSnapshotValue", null, "GetLogRecordsForSnapshot", "GetLogBlocksForSnapshot");
        }

        private record Arguments(string Definition, string Data, string Address, string Status, DateTime TimeUtc);

        private void Render(string label, string binary, string agentClass, Arguments arguments, string valueMethod, string lastMethod, string logsMethod, string blocksMethod)
        {
            object server = CreateServer(label, binary, agentClass);
            if (server == null)
            {
                return;
            }

            try
            {
                var feeds = Call(server, "GetDataFeedDefs", arguments, 0) as IEnumerable ?? Array.Empty<object>();
                foreach (var feed in feeds.Cast<object>().Select(f => JsonEngine.FromJson<DataFeedDef>(f as string)).Where(f => f != null).ToList())
                {
                    string value = Call(server, valueMethod, arguments, feed.DataFeedId) as string;
                    string last = lastMethod == null ? null : Call(server, lastMethod, arguments, feed.DataFeedId) as string;
                    string unit = feed.UnitOfMeasurement + (feed.RateUnit == default ? "" : $"/{feed.RateUnit}");
                    Console.WriteLine($"  channel {feed.DataFeedId} {feed.DisplayName} = {value ?? "-"} {unit}".TrimEnd()
                        + (string.IsNullOrEmpty(last) ? "" : $" (last {last})"));
                }

                foreach (var record in Call(server, logsMethod, arguments, 0) as IEnumerable ?? Array.Empty<object>())
                {
                    Console.WriteLine($"  log {record}");
                }

                foreach (var block in Call(server, blocksMethod, arguments, 0) as IEnumerable ?? Array.Empty<object>())
                {
                    Console.WriteLine(block is Tuple<string, string> t ? $"  block {t.Item1} {t.Item2}" : $"  block {block}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"  unreadable definition or result/snapshot JSON: {Describe(e)}");
            }
        }

        private static bool Find(Defs defs, Guid sensorId, out SensorTypeDef type, out SensorDef sensor, out string address)
        {
            var found = sensor = defs?.Sensors?.FirstOrDefault(s => s.SensorId == sensorId);
            type = found == null ? null : defs.SensorTypes?.FirstOrDefault(t => t.SensorTypeId == found.SensorTypeId);
            address = found == null ? null : defs.Devices?.FirstOrDefault(d => d.DeviceId == found.DeviceId)?.Address;
            if (type == null)
            {
                Console.WriteLine($"[render] {sensorId}: " + (found == null ? "sensor" : $"its sensor type {found.SensorTypeId}") + " is not in the defs file");
            }
            return type != null;
        }

        private object CreateServer(string label, string binary, string agentClass)
        {
            try
            {
                if (string.IsNullOrEmpty(binary))
                {
                    Console.WriteLine($"[render] {label}: the sensor type names no binary");
                    return null;
                }

                if (!_assemblies.TryGetValue(binary, out Assembly assembly))
                {
                    string path = Path.Combine(_sensorsFolder, binary + ".dll");
                    if (!File.Exists(path))
                    {
                        Console.WriteLine($"[render] {label}: binary {binary}.dll not found in {_sensorsFolder}");
                        return null;
                    }
                    assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                    _assemblies[binary] = assembly;
                }

                var types = assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("SensorServer")).ToList();
                Type serverType = types.FirstOrDefault(t => t.FullName == agentClass + "Server") ?? types.FirstOrDefault();
                if (serverType == null)
                {
                    Console.WriteLine($"[render] {label}: {binary} holds no public *SensorServer class");
                    return null;
                }

                Console.WriteLine($"[render] {label} {serverType.FullName}");
                return Activator.CreateInstance(serverType);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[render] {label}: loading {binary} failed: {Describe(e)}");
                return null;
            }
        }

        // Calls a server method by name, its parameters filled by kind (signatures differ between sensors): the first is
        // the definition, Func parameters read blobs (none here), DateTime is the period end or timestamp, short the data
        // feed ID (else detail code 0), string the device address or status, any other type the result or snapshot.
        // Null when the method does not exist or throws (printed in one line); unreadable JSON throws to the caller.
        private static object Call(object server, string name, Arguments arguments, short dataFeedId)
        {
            var method = server.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == name);
            if (method == null)
            {
                return null;
            }

            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                args[i] = i == 0 ? FromJson(arguments.Definition ?? "{}", p.ParameterType)
                    : p.ParameterType == typeof(Func<Guid, string>) ? (Func<Guid, string>)(_ => null)
                    : p.ParameterType == typeof(Func<Guid, byte[]>) ? (Func<Guid, byte[]>)(_ => null)
                    : p.ParameterType == typeof(DateTime) ? arguments.TimeUtc
                    : p.ParameterType == typeof(short) ? (p.Name == "dataFeedId" ? dataFeedId : (short)0)
                    : p.ParameterType == typeof(string) ? (p.Name == "status" ? arguments.Status : arguments.Address)
                    : FromJson(arguments.Data, p.ParameterType);
            }

            try
            {
                return method.Invoke(server, args);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  {name} failed: {Describe(e)}");
                return null;
            }
        }

        private static object FromJson(string json, Type type)
        {
            return type == typeof(string) ? json : JsonEngine.FromJson(string.IsNullOrWhiteSpace(json) ? null : json, type);
        }

        private static string Describe(Exception e)
        {
            while ((e is TargetInvocationException || e is JsonException) && e.InnerException != null)
            {
                e = e.InnerException;
            }
            return $"{e.GetType().Name}: {e.Message}".Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
