/*
 * Nullable total, free, used and cache memory byte counts, implemented by SensorResult,
 * SensorSnapshot and StoragePeriodResult.
 */
using System;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    interface ITotalAndFreeMemory
    {
        Nullable<Int64> TotalMemory { get; }
        Nullable<Int64> FreeMemory { get; }
        Nullable<Int64> UsedMemory { get; }
        Nullable<Int64> CacheMemory { get; }
    }
}
