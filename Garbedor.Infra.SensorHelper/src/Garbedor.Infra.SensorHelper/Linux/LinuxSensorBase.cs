/*
 * Drives one sample cycle for Linux-based sensors. MakeSample resets the status, runs the
 * subclass's command, stores and checks any sample, optionally downgrades an ignorable error, and
 * returns the status with a snapshot. Subclasses implement the abstract hooks and update _state's
 * Last* fields through SetStatus. One LinuxCommand is created lazily per sensor and released in
 * TearDown.
 */
using System;

namespace Garbedor.Infra.SensorHelper.Linux
{
    public abstract class LinuxSensorBase<TDefinition, TPeriodResult, TStoragePeriodResult, TState, TSample, TSnapshot> : SensorBase<TDefinition, TPeriodResult, TStoragePeriodResult, TState, TSample>
        where TDefinition : LinuxDefinitionBase
        where TPeriodResult : SensorResultBase<TStoragePeriodResult>
        where TState : LinuxStateBase<TSample>, new()
        where TSample : SampleBase
    {
        protected override int ExpectedNumberOfCredentialSets => 1;
        private LinuxCommand _linuxCommand;

        public void MakeSample(out string status, out TSnapshot snapshot, TimeSpan localTimeOffset)
        {
            // Reset to UNKNOWN so that a cycle in which no hook sets a status reports UNKNOWN
            // rather than the previous cycle's result.
            _state.LastSensorStatus = Constants.SENSOR_RESULT_UNKNOWN;

            // Off Unix and macOS there is no local shell fallback, so an empty address fails at
            // once with the subclass's invalid-host code. Here the snapshot is taken before
            // SetStatus runs.
            if (Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX && string.IsNullOrWhiteSpace(_deviceAddress))
            {
                snapshot = ComputeSensorSnapshot();
                this.SetStatus(Constants.SENSOR_RESULT_ERROR, this.GetInvalidHostResultCode(), 0, string.Empty);
                status = Constants.SENSOR_RESULT_ERROR;
                return;
            }
            
            var sample = this.ExecuteCommand(localTimeOffset);
            // A null sample is neither stored nor checked against limits.
            if (sample != null)
            {
                AddSample(sample);
                this.CheckLimits(sample);
            }

            // ERROR becomes UNKNOWN only when the definition opts in and the subclass accepts the
            // code. The ignored-result code replaces it, and the original code and message are
            // passed on as the error details.
            if (_state.LastSensorStatus == Constants.SENSOR_RESULT_ERROR && _definition.IgnoreDataNotAvailable && CanBeIgnored(_state.LastSensorResultCode))
            {
                this.SetStatus(Constants.SENSOR_RESULT_UNKNOWN, this.GetErrorIgnoredResultCode(), _state.LastSensorResultCode, _state.LastSensorErrorMessage);
            }

            status = _state.LastSensorStatus;
            snapshot = ComputeSensorSnapshot();
        }

        /// <summary>
        /// The command is built once with the definition's timeout at that moment. A later change
        /// to Timeout takes effect only after TearDown drops the command.
        /// </summary>
        protected LinuxCommand GetLinuxCommand()
        {
            if (_linuxCommand == null)
            {
                _linuxCommand = new LinuxCommand(_definition.Timeout);
            }
            return _linuxCommand;
        }

        /// <summary>
        /// Disposing the command disposes its session, which releases this sensor's share of the
        /// SSH connection.
        /// </summary>
        protected override void TearDown()
        {
            if (_linuxCommand != null)
            {
                _linuxCommand.Dispose();
                _linuxCommand = null;
            }
        }

        protected abstract bool CanBeIgnored(Int16 resultCode);
        protected abstract void CheckLimits(TSample sample);
        protected abstract TSample ExecuteCommand(TimeSpan localTimeOffset);
        protected abstract Int16 GetInvalidHostResultCode();
        protected abstract Int16 GetErrorIgnoredResultCode();
        protected abstract void SetStatus(string status, Int16 result, int errorCode, string errorMessage);
        protected abstract TSnapshot ComputeSensorSnapshot();
    }
}
