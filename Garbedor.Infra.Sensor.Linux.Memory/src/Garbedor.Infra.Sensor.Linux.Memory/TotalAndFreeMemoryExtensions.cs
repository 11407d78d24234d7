/*
 * Derives free, used and cache memory as a percentage of total for anything exposing these
 * nullable figures, rounded to two decimals, and gives null when a needed value is missing or the
 * total is not positive.
 */
using System;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    internal static class TotalAndFreeMemoryExtensions
    {
        internal static float? GetMemoryFreePercent(this ITotalAndFreeMemory obj)
        {
            if (obj.TotalMemory.HasValue && obj.FreeMemory.HasValue)
            {
                // Example: free 3120 of total 7821 gives 39.893…, which rounds to 39.89; a total
                // of 0 yields null instead of dividing by zero.
                return obj.TotalMemory > 0 ? (float?)Math.Round(((double)obj.FreeMemory.Value / (double)obj.TotalMemory.Value) * 100, 2) : (float?)null;
            }
            return (float?)null;
        }

        internal static float? GetMemoryUsedPercent(this ITotalAndFreeMemory obj)
        {
            if (obj.TotalMemory.HasValue && obj.UsedMemory.HasValue)
            {
                return obj.TotalMemory > 0 ? (float?)Math.Round(((double)obj.UsedMemory.Value / (double)obj.TotalMemory.Value) * 100, 2) : (float?)null;
            }
            return (float?)null;
        }

        internal static float? GetMemoryCachePercent(this ITotalAndFreeMemory obj)
        {
            if (obj.TotalMemory.HasValue && obj.CacheMemory.HasValue)
            {
                return obj.TotalMemory > 0 ? (float?)Math.Round(((double)obj.CacheMemory.Value / (double)obj.TotalMemory.Value) * 100, 2) : (float?)null;
            }
            return (float?)null;
        }
    }
}
