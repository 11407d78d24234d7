/*
 * Polls a remote Linux host's memory by running "free -m" through GetLinuxCommand with the first
 * stored credential pair, then parses the Mem row into a sample. ExecuteCommand builds the sample
 * and records OK or an error code in the shared state. CheckLimits compares the sample's
 * percentages with the definition's thresholds, but only while the stored status is OK. Period
 * results, storage results and snapshots are all copied from the most recent sample rather than
 * aggregated. Every status change goes through SetStatus, which overwrites the stored status,
 * result code, error code and message, so the last call in a run decides the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    [AgentSensorType("Linux.Memory", "8A1CE286-0AD3-4A3D-83F9-66CC3AF416CD")]
    [OperatingSystem("Windows,Linux")]
    [Dependencies("Renci.SshNet:2016.1.0.0,SshNet.Security.Cryptography:1.2.0.0,System.ComponentModel.Annotations:4.2.1.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    public class LinuxMemorySensor : LinuxSensorBase<LinuxMemorySensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample, SensorSnapshot>
    {
        /// <summary>
        /// Checks run in a fixed order, warnings before errors, and each hit calls SetStatus, so a
        /// later hit overwrites an earlier one. With WarningLevel 10 and ErrorLevel 5, a free
        /// percentage of 3 sets the warning code and then the error code, leaving ERROR 11011. The
        /// OK test is read once at the top, so all five checks still run after one of them has
        /// changed the status.
        /// </summary>
        protected override void CheckLimits(Sample sample)
        {
            // A status other than OK, such as a failed command, is left as it is and no thresholds
            // are applied.
            if (this._state.LastSensorStatus == "OK")
            {
                if (this._definition.WarningLevel.HasValue)
                {
                    if (sample.MemoryFreePercent < this._definition.WarningLevel.Value)
                    {
                        SetStatus("WARNING", 11010, 0, string.Empty);
                    }
                }
                // Used-memory thresholds fire when the percentage is above the level, while the
                // free-memory ones fire when it is below.
                if (this._definition.UsedMemoryWarningLevel.HasValue)
                {
                    if (sample.MemoryUsedPercent > this._definition.UsedMemoryWarningLevel.Value)
                    {
                        SetStatus("WARNING", 11012, 0, string.Empty);
                    }
                }
                if (this._definition.ErrorLevel.HasValue)
                {
                    if (sample.MemoryFreePercent < this._definition.ErrorLevel.Value)
                    {
                        SetStatus("ERROR", 11011, 0, string.Empty);
                    }
                }
                if (this._definition.UsedMemoryErrorLevel.HasValue)
                {
                    if (sample.MemoryUsedPercent > this._definition.UsedMemoryErrorLevel.Value)
                    {
                        SetStatus("ERROR", 11013, 0, string.Empty);
                    }
                }
                // Tested last, so a non-positive total ends as this error whatever the threshold
                // checks above decided.
                if (sample.TotalMemory <= 0)
                {
                    SetStatus("ERROR", 11015, 0, string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns null on every failure path; a sample is built only when the output has at least
        /// two lines and the needed columns parse as integers.
        /// </summary>
        protected override Sample ExecuteCommand(TimeSpan localTimeOffset)
        {
            Sample sample = null;

            // The -m flag makes free report values in mebibytes, so every stored memory figure is
            // in that unit.
            var commandResult = this.GetLinuxCommand().ExecuteCommand("free -m", this._deviceAddress, this._credentials[0].Item1, this._credentials[0].Item2);

            if (commandResult.Success)
            {
                if (!string.IsNullOrWhiteSpace(commandResult.CommandResult))
                {
                    // Empty entries are dropped, so blank lines do not shift the row index; the
                    // second line is the Mem row that follows the column header.
                    var lineSplitted = commandResult.CommandResult.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    if (lineSplitted.Length >= 2)
                    {
                        // Splitting on tabs and spaces with empty entries removed turns a row such
                        // as "Mem: 7821 2034 3120 145 2667 5342" into tokens where index 0 is the
                        // label, 1 total, 2 used, 3 free, 4 shared and 5 buff/cache, giving total
                        // 7821, used 2034, free 3120 and cache 2667.
                        var splitted = lineSplitted[1].Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        if (long.TryParse(splitted[1], out var total) && long.TryParse(splitted[2], out var used) && long.TryParse(splitted[3], out var free) && long.TryParse(splitted[5], out var cache))
                        {
                            sample = new Sample
                            {
                                TotalMemory = total,
                                FreeMemory = free,
                                UsedMemory = used,
                                CacheMemory = cache,
                                IPAddressResolved = commandResult.IPAddressResolved,
                                TimestampUtc = NullableDateTime.UtcNow(localTimeOffset)
                            };

                            // Marks the run as OK so that CheckLimits, which acts only on an OK
                            // status, will test this sample.
                            SetStatus("OK", 0, 0, string.Empty);
                        }
                        else
                        {
                            // Any of the four columns failing to parse, for example a non-numeric
                            // token, lands here with no sample.
                            SetStatus("ERROR", 11014, 0, string.Empty);
                        }
                    }
                    else
                    {
                        // Output with fewer than two lines shares result code 11006 with empty
                        // output; the error code 1 here versus 0 below tells the two apart.
                        SetStatus("ERROR", 11006, 1, string.Empty);
                    }
                }
                else
                {
                    SetStatus("ERROR", 11006, 0, string.Empty);
                }
            }
            else
            {
                // Each transport or execution failure gets its own result code, and the helper's
                // own error code and message are passed through; any unlisted code falls to 11007.
                switch (commandResult.ResultCode)
                {
                    case LinuxCommandResultCode.InvalidHost:
                        SetStatus("ERROR", 11001, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.HostnameLookupError:
                        SetStatus("ERROR", 11002, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.ConnectionError:
                        SetStatus("ERROR", 11003, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.AuthenticationError:
                        SetStatus("ERROR", 11004, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.ExecuteTimeout:
                        SetStatus("ERROR", 11005, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    default:
                        SetStatus("ERROR", 11007, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                }
            }

            return sample;
        }

        /// <summary>
        /// True for every code up to 11007: OK (0), the command failures 11001 to 11005, the empty
        /// or short output 11006 and the catch-all 11007. The parse failure 11014 and the threshold
        /// codes from 11010 upward are never ignorable.
        /// </summary>
        protected override bool CanBeIgnored(short resultCode)
        {
            return (resultCode <= 11007);
        }

        protected override short GetInvalidHostResultCode()
        {
            return 11001;
        }

        protected override short GetErrorIgnoredResultCode()
        {
            return 11008;
        }

        /// <summary>
        /// Builds the period result from the given state's last status and only its latest sample;
        /// with no samples the totals stay 0 and LastTime is empty, while used, cache and address
        /// keep their defaults.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            SensorResult sensorResult = new SensorResult()
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                TotalMemory = 0,
                FreeMemory = 0,
                LastTime = NullableDateTime.Create(null)
            };

            if (state.Samples != null && state.Samples.Count > 0)
            {
                var lastSample = state.Samples.Last();
                sensorResult.LastTime = lastSample.TimestampUtc;
                sensorResult.TotalMemory = lastSample.TotalMemory;
                sensorResult.FreeMemory = lastSample.FreeMemory;
                sensorResult.UsedMemory = lastSample.UsedMemory;
                sensorResult.CacheMemory = lastSample.CacheMemory;
                sensorResult.IPAddressResolved = lastSample.IPAddressResolved;
            }

            return sensorResult;
        }

        /// <summary>
        /// Copies the last sample's four memory figures; earlier samples in the sequence are not
        /// combined.
        /// </summary>
        protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            return new StoragePeriodResult()
            {
                TotalMemory = samples.Last().TotalMemory,
                FreeMemory = samples.Last().FreeMemory,
                UsedMemory = samples.Last().UsedMemory,
                CacheMemory = samples.Last().CacheMemory
            };
        }

        /// <summary>
        /// Same shape as CalculateDevicePeriodResult, but it reads the sensor's own state instead
        /// of a passed one and sets no timestamp.
        /// </summary>
        protected override SensorSnapshot ComputeSensorSnapshot()
        {
            SensorSnapshot sensorSnapshot = new SensorSnapshot()
            {
                ResultCode = this._state.LastSensorResultCode,
                ErrorCode = this._state.LastSensorErrorCode,
                ErrorMessage = this._state.LastSensorErrorMessage,
                TotalMemory = 0,
                FreeMemory = 0
            };

            if (this._state.Samples != null && this._state.Samples.Count > 0)
            {
                var lastSample = this._state.Samples.Last();
                sensorSnapshot.TotalMemory = lastSample.TotalMemory;
                sensorSnapshot.FreeMemory = lastSample.FreeMemory;
                sensorSnapshot.UsedMemory = lastSample.UsedMemory;
                sensorSnapshot.CacheMemory = lastSample.CacheMemory;
                sensorSnapshot.IPAddressResolved = lastSample.IPAddressResolved;
            }
            return sensorSnapshot;
        }

        /// <summary>
        /// Overwrites all four fields together, including the message, so passing string.Empty
        /// clears any earlier error text.
        /// </summary>
        protected override void SetStatus(string status, short result, int errorCode, string errorMessage)
        {
            this._state.LastSensorStatus = status;
            this._state.LastSensorResultCode = result;
            this._state.LastSensorErrorCode = errorCode;
            this._state.LastSensorErrorMessage = errorMessage;
        }
    }
}
