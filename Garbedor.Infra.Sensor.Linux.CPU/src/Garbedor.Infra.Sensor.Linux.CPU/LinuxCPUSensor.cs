/*
 * Measures CPU usage on a remote Linux host by running cat /proc/stat and turning the change in
 * jiffy counters between two polls into a busy percentage. The counters from each poll are kept in
 * the shared _state, so the first successful poll only sets a baseline and returns no sample.
 * ExecuteCommand records its outcome through SetStatus. CheckLimits compares a sample with the
 * configured levels only while the stored status is OK. The period and snapshot methods summarise
 * the Sample list held in state into min, max, average and last value.
 */
using System;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.SensorHelper.Linux;
using System.Collections.Generic;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    /// <summary>
    /// The generic arguments tie the shared Linux sensor base to this sensor's definition, period
    /// result, float storage value, state, sample and snapshot types.
    /// </summary>
    [AgentSensorType("Linux.CPU", "9207ED9D-82AE-48FA-8C29-1BE0968A1A18", 0)]
    [Dependencies("Renci.SshNet:2016.1.0.0,SshNet.Security.Cryptography:1.2.0.0,System.ComponentModel.Annotations:4.2.1.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows,Linux")]
    public class LinuxCPUSensor : LinuxSensorBase<LinuxCPUSensorDefinition, SensorResult, float, SensorState, Sample, SensorSnapshot>
    {
        /// <summary>
        /// CheckLimits
        /// </summary>
        protected override void CheckLimits(Sample sample)
        {
            // Levels are checked only while the stored status is OK, so a poll that ended in an
            // error keeps its error status.
            if (_state.LastSensorStatus == Constants.SENSOR_RESULT_OK)
            {
                if (_definition.CPUWarningLevel.HasValue)
                {
                    // The comparison is strict: with a warning level of 90, a reading of 90.0
                    // stays OK and 90.5 raises a warning.
                    if (sample.Value > _definition.CPUWarningLevel.Value)
                    {
                        SetStatus(Constants.SENSOR_RESULT_WARNING, (short)ResultCode.CPUTooHighWarning, 0, string.Empty);
                    }
                }

                // Both checks run in turn and SetStatus overwrites, so the error wins when both
                // levels are exceeded: with levels 90 and 95, a reading of 97 first sets warning
                // and then error.
                if (_definition.CPUErrorLevel.HasValue)
                {
                    if (sample.Value > _definition.CPUErrorLevel.Value)
                    {
                        SetStatus(Constants.SENSOR_RESULT_ERROR, (short)ResultCode.CPUTooHighError, 0, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// ExecuteCommand
        /// </summary>
        protected override Sample ExecuteCommand(TimeSpan localTimeOffset)
        {

            // Reads the kernel's cumulative CPU counters from the remote host using the first
            // credential pair; the server declares exactly one credential set.
            LinuxCommandResult commandResponse = GetLinuxCommand().ExecuteCommand("cat /proc/stat", _deviceAddress, _credentials[0].Item1, _credentials[0].Item2);
            Sample sample = null;
            if (commandResponse.Success)
            {
                if (!string.IsNullOrWhiteSpace(commandResponse.CommandResult))
                {
                    // Empty entries are dropped, so blank lines don't count toward the two-line
                    // minimum checked next.
                    var allLines = commandResponse.CommandResult.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // The first line is the aggregate cpu line. Fewer than two lines is reported
                    // as an empty result with error code 1, which tells it apart from blank output
                    // (error code 0).
                    if (allLines != null && allLines.Length >= 2)
                    {
                        var firstLine = allLines[0];

                        //user: normal processes executing in user mode
                        //nice: niced processes executing in user mode
                        //system: processes executing in kernel mode
                        //idle: twiddling thumbs
                        //iowait: waiting for I/O to complete
                        //irq: servicing interrupts
                        //softirq: servicing softirqs

                        //(user, nice, system, idle, iowait, irq, softirq)

                        long totalJiffCount = 0;
                        long totalWorkJiffCount = 0;
                        // Splitting on spaces and tabs with empties removed turns "cpu  100 5 50
                        // 800" into the label followed by one token per counter.
                        var jiffsArray = firstLine.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (jiffsArray.Length > 1)
                        {
                            // Index 0 is the label and is skipped. Every later field adds to the
                            // total, and indices 1 to 3 (user, nice, system) also add to the work
                            // count, so idle, iowait and the rest count only toward total time.
                            for (int i = 1; i < jiffsArray.Length; i++)
                            {

                                long jiff;
                                // A token that fails to parse leaves jiff at 0 and adds nothing.
                                long.TryParse(jiffsArray[i], out jiff);
                                totalJiffCount = totalJiffCount + jiff;

                                if (i < 4)
                                {
                                    totalWorkJiffCount = totalWorkJiffCount + jiff;
                                }
                            }
                        }

                        // With no stored counters this is the first poll: no sample is produced
                        // and no status is set here, and the counters stored below become the
                        // baseline for the next call.
                        if (_state.LastTotalJiffCount != null)
                        {
                            if (_state.LastTotalWorkJiffCount != null)
                            {
                                //Calc
                                Int64 deltaTotalJiffs;
                                // If the total did not grow, for example after the host restarted,
                                // the difference is taken the other way round so the delta is not
                                // negative.
                                if (totalJiffCount > _state.LastTotalJiffCount)
                                {
                                    //nothing crazy
                                    deltaTotalJiffs = totalJiffCount - _state.LastTotalJiffCount.Value;
                                }
                                else
                                {
                                    //Overflow => Something crazy happened , maybe restart
                                    deltaTotalJiffs = _state.LastTotalJiffCount.Value - totalJiffCount;
                                }
                                // A zero delta yields no sample, but the status is still set to OK
                                // below.
                                if (deltaTotalJiffs > 0)
                                {
                                    Int64 deltaTotalWorkJiffs;
                                    if (totalWorkJiffCount > _state.LastTotalWorkJiffCount)
                                    {
                                        //nothing crazy
                                        deltaTotalWorkJiffs = totalWorkJiffCount - _state.LastTotalWorkJiffCount.Value;
                                    }
                                    else
                                    {
                                        //Overflow => Something crazy happened , maybe restart
                                        deltaTotalWorkJiffs = _state.LastTotalWorkJiffCount.Value - totalWorkJiffCount;
                                    }
                                    // Usage is work jiffies over all jiffies in the interval, as a
                                    // percentage. Going from total 10000 and work 2000 to total
                                    // 10400 and work 2100 gives 100 / 400 * 100 = 25.
                                    float usage = Convert.ToSingle(((float)deltaTotalWorkJiffs / (float)deltaTotalJiffs) * 100.0);
                                    sample = new Sample()
                                    {
                                        Value = usage,
                                        TimestampUtc = NullableDateTime.UtcNow(localTimeOffset)
                                    };
                                }
                                SetStatus(Constants.SENSOR_RESULT_OK, (short)ResultCode.OK, 0, string.Empty);
                            }
                            else
                            {
                                SetStatus(Constants.SENSOR_RESULT_ERROR, (short)ResultCode.UnexpectedEmptyResult, 0, string.Empty);
                            }

                        }
                        // The current counters replace the stored ones after every parsed
                        // response, so each call measures only the interval since the previous
                        // one.
                        _state.LastTotalJiffCount = totalJiffCount;
                        _state.LastTotalWorkJiffCount = totalWorkJiffCount;

                    }
                    else
                    {
                        SetStatus(Constants.SENSOR_RESULT_ERROR, (short)ResultCode.UnexpectedEmptyResult, 1, string.Empty);
                    }
                }
                else
                {
                    SetStatus(Constants.SENSOR_RESULT_ERROR, (short)ResultCode.UnexpectedEmptyResult, 0, string.Empty);
                }
            }
            else
            {
                // Only invalid host, timeout and hostname lookup failures map to their own result
                // codes; every other command failure becomes UnknownError.
                var code = ((commandResponse.ResultCode == LinuxCommandResultCode.InvalidHost) ? ResultCode.InvalidHost :
                    ((commandResponse.ResultCode == LinuxCommandResultCode.ExecuteTimeout) ? ResultCode.TimeoutError :
                            ((commandResponse.ResultCode == LinuxCommandResultCode.HostnameLookupError) ? ResultCode.HostnameLookupError :
                                ((commandResponse.ResultCode == LinuxCommandResultCode.ConnectionError) ? ResultCode.UnknownError :
                                    ((commandResponse.ResultCode == LinuxCommandResultCode.ExecuteException) ? ResultCode.UnknownError : ResultCode.UnknownError)))));

                SetStatus(Constants.SENSOR_RESULT_ERROR, (short)code, commandResponse.ErrorCode, commandResponse.ErrorMessage);
            }
            // The resolved address is stored on every call, whether it succeeded or failed, and is
            // later copied into period results and snapshots.
            _state.LastIpAddressResolved = commandResponse.IPAddressResolved;
            return sample;
        }

        protected override bool CanBeIgnored(short resultCode)
        {
            // Any result code whose numeric value is at or below UnknownError counts as ignorable.
            return resultCode <= (short)ResultCode.UnknownError;
        }

        protected override short GetInvalidHostResultCode()
        {
            return (short)ResultCode.InvalidHost;
        }

        protected override short GetErrorIgnoredResultCode()
        {
            return (short)ResultCode.ErrorIgnored;
        }

        /// <summary>
        /// Builds the period summary from the samples in the given state. With no samples the
        /// values stay null, Count is 0 and the address is empty, while the result and error codes
        /// still come from the last status.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            SensorResult result = new SensorResult()
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                Max = null,
                Min = null,
                Avg = null,
                Count = 0,
                IPAddressResolved = string.Empty,
                LastValue = null,
                LastTime = NullableDateTime.Create(null)
            };

            if (state.Samples != null && state.Samples.Count > 0)
            {
                var sample = state.Samples.Last();

                result.LastTime = sample.TimestampUtc;
                result.LastValue = sample.Value;
                // The address comes from the sensor's own state rather than from the state
                // argument.
                result.IPAddressResolved = _state.LastIpAddressResolved;
                result.Avg = state.Samples.Average(x => x.Value);
                result.Min = state.Samples.Min(x => x.Value);
                result.Max = state.Samples.Max(x => x.Value);
                result.Count = state.Samples.Count;
            }

            return result;
        }

        protected override float CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            // A storage period stores the plain mean of its samples; Enumerable.Average throws
            // InvalidOperationException on an empty sequence.
            return samples.Average(s => s.Value);
        }

        protected override SensorSnapshot ComputeSensorSnapshot()
        {
            // The snapshot carries the last status and the newest sample's value, or a null value
            // and an empty address when no samples are held.
            var snapshot = new SensorSnapshot()
            {
                ResultCode = _state.LastSensorResultCode,
                ErrorCode = _state.LastSensorErrorCode,
                ErrorMessage = _state.LastSensorErrorMessage,
                Value = null,
                IPAddressResolved = string.Empty
            };

            if (_state.Samples != null && _state.Samples.Count > 0)
            {
                var sample = _state.Samples.Last();
                snapshot.Value = sample.Value;
                snapshot.IPAddressResolved = _state.LastIpAddressResolved;
            }

            return snapshot;
        }

        protected override void SetStatus(string status, short result, int errorCode, string errorMessage)
        {
            // Each call overwrites all four status fields, so the last call in a poll decides what
            // is reported.
            this._state.LastSensorStatus = status;
            this._state.LastSensorResultCode = result;
            this._state.LastSensorErrorCode = errorCode;
            this._state.LastSensorErrorMessage = errorMessage;
        }
    }
}
