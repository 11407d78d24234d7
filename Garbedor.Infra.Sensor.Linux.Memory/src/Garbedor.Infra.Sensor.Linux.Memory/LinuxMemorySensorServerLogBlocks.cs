/*
 * Turns a sensor result or snapshot into named JSON blocks for display and rejects every request
 * for binary content. Each block is a Tuple of a block name and a JSON string. An "ErrorInfo"
 * block comes first when the result code is nonzero, and a "LinuxMemoryOverview" block with the
 * memory amounts and percentages is added whenever the input is not null. A null result or
 * snapshot yields an empty list rather than null. The result and snapshot paths differ only in
 * where the overview's LastTime comes from.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    public partial class LinuxMemorySensorServer
    {
        /// <summary>
        /// Builds blocks from a period result; the overview's LastTime is the result's own
        /// LastTime, not periodEndUtc.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(LinuxMemorySensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (result != null)
            {
                var resultSubdata = new List<Tuple<string, string>>();

                // Any nonzero code counts as a failure here, so the error block is present exactly
                // when ResultCode differs from 0, and the overview block still follows it.
                if (result.ResultCode != 0)
                {
                    var errorInfoData = new ErrorInfoData()
                    {
                        ResultCode = result.ResultCode,
                        ErrorCode = result.ErrorCode,
                        ErrorMessage = result.ErrorMessage
                    };

                    resultSubdata.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                // GetFriendlyIPDetails receives both the configured device address and the
                // resolved one, and the percentages are computed by the result's own methods.
                // LastTime is formatted with DateTime.ToString() and no format string, so its text
                // follows the current culture.
                var linuxMemoryOverviewData = new LinuxMemoryOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
                    TotalMemory = result.TotalMemory,
                    FreeMemory = result.FreeMemory,
                    UsedMemory = result.UsedMemory,
                    CacheMemory = result.CacheMemory,
                    MemoryFreePercent = result.GetMemoryFreePercent(),
                    MemoryUsedPercent = result.GetMemoryUsedPercent(),
                    MemoryCachePercent = result.GetMemoryCachePercent(),
                    LastTime = result.LastTime.ToString()
                };

                resultSubdata.Add(new Tuple<string, string>("LinuxMemoryOverview", linuxMemoryOverviewData.ToJson()));

                return resultSubdata;
            }

            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Same block layout as the result version, but the overview's LastTime is taken from the
        /// timestampUtc argument instead of from the snapshot.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(LinuxMemorySensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            if (snapshot != null)
            {
                var resultSubdata = new List<Tuple<string, string>>();

                if (snapshot.ResultCode != 0)
                {
                    var errorInfoData = new ErrorInfoData()
                    {
                        ResultCode = snapshot.ResultCode,
                        ErrorCode = snapshot.ErrorCode,
                        ErrorMessage = snapshot.ErrorMessage
                    };

                    resultSubdata.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
                }

                var linuxMemoryOverviewData = new LinuxMemoryOverviewData()
                {
                    IPAddressResolved = Utils.GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
                    TotalMemory = snapshot.TotalMemory,
                    FreeMemory = snapshot.FreeMemory,
                    UsedMemory = snapshot.UsedMemory,
                    CacheMemory = snapshot.CacheMemory,
                    MemoryFreePercent = snapshot.GetMemoryFreePercent(),
                    MemoryUsedPercent = snapshot.GetMemoryUsedPercent(),
                    MemoryCachePercent = snapshot.GetMemoryCachePercent(),
                    LastTime = timestampUtc.ToString()
                };

                resultSubdata.Add(new Tuple<string, string>("LinuxMemoryOverview", linuxMemoryOverviewData.ToJson()));

                return resultSubdata;
            }

            return new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Both binary getters throw InvalidOperationException for any detail code and binary ID,
        /// so callers get an exception rather than empty content; the message names the detail code
        /// and binary ID asked for.
        /// </summary>
        public Tuple<string, string, byte[]> GetBinaryForResult(LinuxMemorySensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }

        public Tuple<string, string, byte[]> GetBinaryForSnapshot(LinuxMemorySensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
        {
            throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
        }
    }
}
