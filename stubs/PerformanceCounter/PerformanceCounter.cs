// Stand-in for System.Diagnostics.PerformanceCounter (PerformanceCounter, PerformanceCounterCategory) off Windows, where
// the served package throws PlatformNotSupportedException. Written from its callers (Garbedor.Infra.Sensor.PerformanceCounter's performance-counter sensor and
// its ad-hoc actions): the same namespace and types with only the members they call. Categories, counters, instances and
// values come from the JSON file that the environment variable GARBEDOR_PERFCOUNTER_DATA names, read at every call, for
// any machine:  { "Category": { "Counter": { "Instance": value, ... }, ... }, ... }  ("" is the instance of a
// single-instance counter; see example-data.json). A missing category, counter or instance gives the
// InvalidOperationException messages the callers read ("Category does not exist.", "Could not locate Performance Counter
// ...", "Instance '...' does not exist ...").
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Diagnostics
{
    public sealed class PerformanceCounterCategory
    {
        internal const string DataVariable = "GARBEDOR_PERFCOUNTER_DATA";

        private readonly string _machineName;

        public PerformanceCounterCategory(string categoryName) : this(categoryName, ".")
        {
        }

        public PerformanceCounterCategory(string categoryName, string machineName)
        {
            CategoryName = categoryName;
            _machineName = machineName;
        }

        public string CategoryName { get; }

        public static PerformanceCounterCategory[] GetCategories() => GetCategories(".");

        public static PerformanceCounterCategory[] GetCategories(string machineName) =>
            Load().Select(c => new PerformanceCounterCategory(c.Key, machineName)).ToArray();

        /// <summary>The counters that have the instance ("" or null for a single-instance category).</summary>
        public PerformanceCounter[] GetCounters(string instanceName)
        {
            string instance = instanceName ?? string.Empty;
            var counters = Counters(CategoryName).Where(c => c.Value.ContainsKey(instance)).ToList();
            if (counters.Count == 0)
            {
                throw new InvalidOperationException($"Instance '{instance}' does not exist in the specified Category.");
            }
            return counters.Select(c => new PerformanceCounter(CategoryName, c.Key, instance, _machineName)).ToArray();
        }

        /// <summary>The instances of the category's counters, without the "" of single-instance counters.</summary>
        public string[] GetInstanceNames() =>
            Counters(CategoryName).SelectMany(c => c.Value.Keys).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        internal static Dictionary<string, Dictionary<string, float>> Counters(string categoryName)
        {
            var category = Load().FirstOrDefault(c => string.Equals(c.Key, categoryName, StringComparison.OrdinalIgnoreCase));
            return category.Value ?? throw new InvalidOperationException("Category does not exist.");
        }

        /// <summary>category -> counter -> instance -> value, in the file's order; names ignore case, as on Windows.</summary>
        private static List<KeyValuePair<string, Dictionary<string, Dictionary<string, float>>>> Load()
        {
            string path = Environment.GetEnvironmentVariable(DataVariable);
            if (string.IsNullOrEmpty(path))
            {
                throw new PlatformNotSupportedException($"Performance-counter stand-in: set {DataVariable} to the counter data file (see stubs/PerformanceCounter/example-data.json).");
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.EnumerateObject().Select(category => KeyValuePair.Create(category.Name,
                category.Value.EnumerateObject().ToDictionary(counter => counter.Name,
                    counter => counter.Value.EnumerateObject().ToDictionary(instance => instance.Name, instance => instance.Value.GetSingle(), StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase))).ToList();
        }
    }

    public sealed class PerformanceCounter : IDisposable
    {
        private readonly string _categoryName;
        private readonly string _instanceName;

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
            : this(categoryName, counterName, instanceName, ".")
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName, string machineName)
        {
            _categoryName = categoryName;
            CounterName = counterName;
            _instanceName = instanceName ?? string.Empty;
        }

        public string CounterName { get; }

        /// <summary>The counter's value in the data file now.</summary>
        public float NextValue()
        {
            // This returns the file's value from the first call on, whereas the Windows NextValue
            // gives 0 on the first call for counters computed from two samples.
            var counters = PerformanceCounterCategory.Counters(_categoryName);
            if (!counters.TryGetValue(CounterName, out var instances))
            {
                throw new InvalidOperationException($"Could not locate Performance Counter with specified category name '{_categoryName}', counter name '{CounterName}'.");
            }
            if (!instances.TryGetValue(_instanceName, out float value))
            {
                throw new InvalidOperationException($"Instance '{_instanceName}' does not exist in the specified Category.");
            }
            return value;
        }

        // Nothing is held between calls (the file is read at every call), so there is nothing to release.
        public static void CloseSharedResources()
        {
        }

        public void Close()
        {
        }

        public void Dispose() => Close();
    }
}
