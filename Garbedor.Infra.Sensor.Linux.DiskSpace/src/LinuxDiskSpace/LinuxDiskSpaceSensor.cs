/*
 * Monitors free disk space on a Linux host by running df through the base class's Linux command
 * runner, parsing the size columns into a Sample and recording the outcome in the shared _state
 * through SetStatus. ExecuteCommand builds each Sample and sets the status, and CheckLimits raises
 * WARNING or ERROR only while that status is still OK. The period, storage and snapshot methods
 * report the newest collected sample together with the result and error codes held in _state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Garbedor.Infra.Sensor.Linux;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
	[AgentSensorType("Linux.DiskSpace", "7E0A5905-D75B-4B1E-872C-4565AE2680CA", 0)]
	[Dependencies("Renci.SshNet:2016.1.0.0,SshNet.Security.Cryptography:1.2.0.0,System.ComponentModel.Annotations:4.2.1.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
	[OperatingSystem("Windows,Linux")]
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="Part of our custom base class structure.")]
	public class LinuxDiskSpaceSensor : LinuxSensorBase<LinuxDiskSpaceSensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample, SensorSnapshot>
	{
		/// <summary>
		/// Warning is tested before error, so when free space is below both thresholds the ERROR
		/// status overwrites the WARNING one; a null level skips its check.
		/// </summary>
		protected override void CheckLimits(Sample sample)
		{
			if (_state.LastSensorStatus == "OK") {

				if (_definition.DiskFreeWarningLevel != null) {
					if (sample.FreeDiskSpacePercent < _definition.DiskFreeWarningLevel) {
						SetStatus("WARNING", (short)ResultCode.FreeDiskSpaceTooLowWarning, 0, string.Empty);
					}
				}

				if (_definition.DiskFreeErrorLevel != null) {
					if (sample.FreeDiskSpacePercent < _definition.DiskFreeErrorLevel) {
						SetStatus("ERROR", (short)ResultCode.FreeDiskSpaceTooLowError, 0, string.Empty);
					}
				}
			}
		}

		protected override Sample ExecuteCommand(TimeSpan localTimeOffset)
		{			
			// Wraps the name in single quotes and turns each embedded quote into '\'' so the shell
			// sees one literal argument, e.g. a'b becomes 'a'\''b'; an empty name passes no
			// filesystem argument to df.
			string fileSystem = string.IsNullOrEmpty(_definition.FileSystem) ? string.Empty : "'" + _definition.FileSystem.Replace("'", "'\\''") + "'";
			// -BM makes df print sizes in megabytes with a trailing M, and only the first
			// credential pair is used.
			var linuxResult = base.GetLinuxCommand().ExecuteCommand("df " + fileSystem + " -BM", _deviceAddress, _credentials[0].Item1, _credentials[0].Item2);

			long totalDiskSpace = 0;
			long freeDiskSpace = 0;

			if(linuxResult.Success) {

				if(!string.IsNullOrWhiteSpace(linuxResult.CommandResult)) {
					string[] lines = linuxResult.CommandResult.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

					if(lines != null && lines.Length >= 2) {

						string[] values = lines[1].Split(new char[] { '\t', ' '}, StringSplitOptions.RemoveEmptyEntries);

						if(values.Length == 1 && lines.Length >= 3) {
							//When the filesystem name is too long, the filesystem name is printed on its own on the first line, followed by the numeric data on the next line. 
							//In this case take elements of the second line
							values = (values[0] + "\t" + lines[2]).Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
						}

						if(values.Length >= 2) {
							// Drops the trailing M before parsing, so 10240M yields 10240; a
							// failed parse leaves 0, and RemoveEmptyEntries keeps each token
							// non-empty.
							long.TryParse(values[1].Substring(0, values[1].Length-1), out totalDiskSpace);
						}

						if(values.Length >= 4) {
							long.TryParse(values[3].Substring(0, values[3].Length-1), out freeDiskSpace);
						}

						// Status becomes OK even when a column was missing or unparsable, leaving
						// that figure at 0.
						SetStatus("OK", (short)ResultCode.OK, 0, string.Empty);
					} else {
						// Error code 1 marks output with fewer than two lines, while error code 0
						// below marks blank output.
						SetStatus("ERROR", (short)ResultCode.UnexpectedEmptyResult, 1, string.Empty);
					}

				} else {
					SetStatus("ERROR", (short)ResultCode.UnexpectedEmptyResult, 0, string.Empty);
				}

			} else {
				// Each runner failure maps to its own result code and passes the runner's error
				// code and message through; local exceptions share UnknownError with unlisted
				// codes.
				switch(linuxResult.ResultCode) {
					case LinuxCommandResultCode.InvalidHost:
						SetStatus("ERROR", (short)ResultCode.InvalidHost, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
					case LinuxCommandResultCode.ExecuteTimeout:
						SetStatus("ERROR", (short)ResultCode.TimeoutError, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
					case LinuxCommandResultCode.AuthenticationError:
						SetStatus("ERROR", (short)ResultCode.AuthenticationError, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
					case LinuxCommandResultCode.ConnectionError:
						SetStatus("ERROR", (short)ResultCode.ConnectionError, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
					case LinuxCommandResultCode.LocalCommandException:
						SetStatus("ERROR", (short)ResultCode.UnknownError, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
					default:
						SetStatus("ERROR", (short)ResultCode.UnknownError, linuxResult.ErrorCode, linuxResult.ErrorMessage);
						break;
				}
			}

			// A Sample is returned on every path, with zero sizes when the command or parsing
			// failed.
			return new Sample {
					TotalDiskSpace = totalDiskSpace,
					FreeDiskSpace = freeDiskSpace,
					IPAddressResolved = linuxResult.IPAddressResolved,
					TimestampUtc = NullableDateTime.UtcNow(localTimeOffset)
				};
		}

		protected override bool CanBeIgnored(short resultCode)
		{
			// Result codes at or below 10807 count as ignorable, and higher codes do not.
			return resultCode <= 10807;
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
		/// Copies the last result and error fields from state and, when samples exist, the newest
		/// sample's time, sizes and resolved address; with no samples the sizes stay 0.
		/// </summary>
		protected override SensorResult CalculateDevicePeriodResult(SensorState state)
		{
			SensorResult res = new SensorResult {
				ResultCode = state.LastSensorResultCode,
				ErrorCode = state.LastSensorErrorCode,
				ErrorMessage = state.LastSensorErrorMessage,
				TotalDiskSpace = 0,
				FreeDiskSpace = 0,
				LastTime = NullableDateTime.Create(null)
			};

			if(state.Samples != null && state.Samples.Count > 0) {
				Sample s = state.Samples.Last();
				res.LastTime = s.TimestampUtc;
				res.TotalDiskSpace = s.TotalDiskSpace;
				res.FreeDiskSpace = s.FreeDiskSpace;
				res.IPAddressResolved = s.IPAddressResolved;
			}

			return res;
		}

		/// <summary>
		/// Uses only the newest sample of the period, with no averaging.
		/// </summary>
		protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
		{
			return new StoragePeriodResult {
				TotalDiskSpace = samples.Last().TotalDiskSpace,
				FreeDiskSpace = samples.Last().FreeDiskSpace
			};
		}

		/// <summary>
		/// Works like the device period result but reads the instance's _state and carries no
		/// timestamp.
		/// </summary>
		protected override SensorSnapshot ComputeSensorSnapshot()
		{
			SensorSnapshot result = new SensorSnapshot {
				ResultCode = _state.LastSensorResultCode,
				ErrorCode = _state.LastSensorErrorCode,
				ErrorMessage = _state.LastSensorErrorMessage,
				TotalDiskSpace = 0,
				FreeDiskSpace = 0
			};

			if(_state.Samples != null && _state.Samples.Count > 0) {

				Sample s = _state.Samples.Last();
				result.TotalDiskSpace = s.TotalDiskSpace;
				result.FreeDiskSpace = s.FreeDiskSpace;
				result.IPAddressResolved = s.IPAddressResolved;
			}


			return result;
		}

		/// <summary>
		/// Only writes the four fields into _state, so the latest call wins, which CheckLimits
		/// relies on when it reads LastSensorStatus.
		/// </summary>
		protected override void SetStatus(string status, short result, int errorCode, string errorMessage)
		{
			_state.LastSensorStatus = status;
			_state.LastSensorResultCode = result;
			_state.LastSensorErrorCode = errorCode;
			_state.LastSensorErrorMessage = errorMessage;
		}
	}
}
