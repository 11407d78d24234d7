using System;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
	/// <summary>
	/// DataFeed
	/// </summary>
	public enum DataFeed : Int16
    {
        /// <summary>
        /// Free memory in bytes
        /// </summary>
        FreeMemoryBytes = 0,
        /// <summary>
        /// Free memory percentage
        /// </summary>
        FreeMemoryPercentage = 1,
        /// <summary>
        /// Used memory in bytes
        /// </summary>
        UsedMemoryBytes = 2,
        /// <summary>
        /// Used memory percentage
        /// </summary>
        UsedMemoryPercentage = 3,
        /// <summary>
        /// Cache memory in bytes
        /// </summary>
        CacheMemoryBytes = 4,
        /// <summary>
        /// Cache memory percentage
        /// </summary>
        CacheMemoryPercentage = 5


    }
}
