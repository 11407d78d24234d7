/*
 * Ping sensor that resolves the device address, sends the configured number of ICMP echoes and
 * grades the result against warning and error thresholds. MakeSample passes one sample per run to
 * AddSample, records the outcome in the sensor state and returns a snapshot. The period methods
 * then aggregate the stored samples into packet totals, a loss percentage, an average over
 * answered samples only and min/max roundtrips. No credential sets are expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Ping
{
	[AgentSensorType("Ping", "5B0E6C1A-2F3D-4A8E-9B71-6D2C4E8F0A13", 0)]
	[Dependencies("System.ComponentModel.Annotations:4.2.1.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
	[OperatingSystem("Windows,Linux")]
	public class PingSensor : SensorBase<PingSensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample>
	{
		internal static int NumberOfCredentialSets { get { return 0; } }

		protected override int ExpectedNumberOfCredentialSets
		{
			get { return NumberOfCredentialSets; }
		}

		public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
		{
			var sample = new Sample { Timestamp = NullableDateTime.UtcNow(localTimeOffset) };
			var resultCode = ResultCode.OK;

			IPAddress ipAddress = null;
			int dnsErrorCode = 0;
			// A blank address fails without any lookup. A literal IP is used directly; otherwise a
			// DNS lookup is tried, and on failure its error code is kept in the sample.
			if (string.IsNullOrWhiteSpace(_deviceAddress))
			{
				resultCode = ResultCode.InvalidIpAddressError;
			}
			else if (!IPAddress.TryParse(_deviceAddress, out ipAddress) && !DnsLookup.TryLookupHostname(_deviceAddress, out ipAddress, out dnsErrorCode, out int? _))
			{
				resultCode = ResultCode.HostnameLookupError;
				sample.ErrorCode = dnsErrorCode;
			}
			else
			{
				sample.IPAddressResolved = ipAddress.ToString();
				resultCode = SendPings(ipAddress, sample);
			}

			// Only OK results are checked against the thresholds. Failed runs stay errors with
			// their own result code.
			status = resultCode == ResultCode.OK ? Constants.SENSOR_RESULT_OK : Constants.SENSOR_RESULT_ERROR;
			if (resultCode == ResultCode.OK)
			{
				CheckLimits(sample, ref status, ref resultCode);
			}

			// Called on every path, whether the run failed or not.
			AddSample(sample);

			// The last status and codes are kept in the state, where CalculateDevicePeriodResult
			// reads them back.
			_state.LastSensorStatus = status;
			_state.LastSensorResultCode = (short)resultCode;
			_state.LastSensorErrorCode = sample.ErrorCode;
			_state.LastSensorErrorMessage = sample.ErrorMessage;

			snapshot = new SensorSnapshot
			{
				ResultCode = (short)resultCode,
				ErrorCode = sample.ErrorCode,
				ErrorMessage = sample.ErrorMessage,
				PacketsSent = sample.PacketsSent,
				PacketsReceived = sample.PacketsReceived,
				PacketsLost = sample.PacketsLost,
				PacketLossPercentage = sample.PacketLossPercentage,
				RoundtripAvg = sample.RoundtripAvg,
				RoundtripMin = sample.RoundtripMin,
				RoundtripMax = sample.RoundtripMax,
				IPAddressResolved = sample.IPAddressResolved,
				Timestamp = sample.Timestamp
			};
		}

		private ResultCode SendPings(IPAddress ipAddress, Sample sample)
		{
			var roundtrips = new List<long>();
			bool timedOut = false;

			using (var ping = new System.Net.NetworkInformation.Ping())
			{
				// At least one ping is always sent, even when NumberOfPings is zero or negative.
				// Timeout applies to each ping separately.
				for (int i = 0; i < Math.Max(1, _definition.NumberOfPings); i++)
				{
					sample.PacketsSent++;
					try
					{
						PingReply reply = ping.Send(ipAddress, _definition.Timeout);
						if (reply.Status == IPStatus.Success)
						{
							roundtrips.Add(reply.RoundtripTime);
							// A successful reply only adds a roundtrip, so the error fields keep
							// the last failure seen.
							continue;
						}

						// Remembered across all pings: a run with no replies is reported as a
						// timeout if any ping timed out.
						timedOut |= reply.Status == IPStatus.TimedOut;
						sample.ErrorCode = (int)reply.Status;
						sample.ErrorMessage = reply.Status.ToString();
					}
					catch (PingException e)
					{
						// A thrown PingException counts as a sent but lost packet. The inner
						// exception's message is preferred when there is one.
						sample.ErrorMessage = (e.InnerException ?? e).Message;
					}
				}
			}

			// Example: 3 sent with replies of 10 and 21 ms gives 2 received, 1 lost, average 15
			// (15.5 truncated), min 10 and max 21.
			sample.PacketsReceived = roundtrips.Count;
			sample.PacketsLost = sample.PacketsSent - sample.PacketsReceived;
			if (roundtrips.Count == 0)
			{
				// With no replies, the roundtrip fields keep their defaults.
				return timedOut ? ResultCode.TimeoutError : ResultCode.PingError;
			}

			sample.RoundtripAvg = (long)roundtrips.Average();
			sample.RoundtripMin = roundtrips.Min();
			sample.RoundtripMax = roundtrips.Max();
			return ResultCode.OK;
		}

		/// <summary>
		/// Checks run in a fixed order and each match overwrites the one before. Errors therefore
		/// beat warnings, and packet loss beats roundtrip at the same level. A limit counts only
		/// when it is strictly exceeded. Example: an average of 250 with warning level 100 and
		/// error level 200 ends as RoundtripError.
		/// </summary>
		private void CheckLimits(Sample sample, ref string status, ref ResultCode resultCode)
		{
			if (_definition.RoundtripWarningLevel.HasValue && sample.RoundtripAvg > _definition.RoundtripWarningLevel.Value)
			{
				status = Constants.SENSOR_RESULT_WARNING;
				resultCode = ResultCode.RoundtripWarning;
			}
			if (_definition.PacketLossWarningLevelPercent.HasValue && sample.PacketLossPercentage > _definition.PacketLossWarningLevelPercent.Value)
			{
				status = Constants.SENSOR_RESULT_WARNING;
				resultCode = ResultCode.PacketLossWarning;
			}
			if (_definition.RoundtripErrorLevel.HasValue && sample.RoundtripAvg > _definition.RoundtripErrorLevel.Value)
			{
				status = Constants.SENSOR_RESULT_ERROR;
				resultCode = ResultCode.RoundtripError;
			}
			if (_definition.PacketLossErrorLevelPercent.HasValue && sample.PacketLossPercentage > _definition.PacketLossErrorLevelPercent.Value)
			{
				status = Constants.SENSOR_RESULT_ERROR;
				resultCode = ResultCode.PacketLossError;
			}
		}

		/// <summary>
		/// The average uses only samples with at least one reply, so failed runs don't pull it
		/// toward zero. Loss is total lost times 100 over total sent, using integer division: 3+3
		/// sent with 0+3 lost gives 50. With nothing sent, loss is null.
		/// </summary>
		protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
		{
			var answered = samples.Where(s => s.PacketsReceived > 0).ToList();
			int sent = samples.Sum(s => s.PacketsSent);
			return new StoragePeriodResult
			{
				RoundtripAvg = answered.Any() ? (long?)answered.Average(s => s.RoundtripAvg) : null,
				PacketLossPercentage = sent > 0 ? (int?)(samples.Sum(s => s.PacketsLost) * 100 / sent) : null
			};
		}

		/// <summary>
		/// The result and error codes come from the state's last run even when there are no
		/// samples. In that case the counters keep their defaults and LastTime is empty.
		/// </summary>
		protected override SensorResult CalculateDevicePeriodResult(SensorState state)
		{
			var result = new SensorResult
			{
				ResultCode = state.LastSensorResultCode,
				ErrorCode = state.LastSensorErrorCode,
				ErrorMessage = state.LastSensorErrorMessage,
				LastTime = NullableDateTime.Create(null)
			};

			if (state.Samples == null || state.Samples.Count == 0)
			{
				return result;
			}

			var period = CalculateStoragePeriodResult(state.Samples);
			var answered = state.Samples.Where(s => s.PacketsReceived > 0).ToList();
			var last = state.Samples.Last();

			result.PacketsSent = state.Samples.Sum(s => s.PacketsSent);
			result.PacketsReceived = state.Samples.Sum(s => s.PacketsReceived);
			result.PacketsLost = state.Samples.Sum(s => s.PacketsLost);
			result.PacketLossPercentage = period.PacketLossPercentage;
			result.RoundtripAvg = period.RoundtripAvg;
			// Min and max cover only answered samples, and fall back to 0 when none was answered.
			result.RoundtripMin = answered.Any() ? answered.Min(s => s.RoundtripMin) : 0;
			result.RoundtripMax = answered.Any() ? answered.Max(s => s.RoundtripMax) : 0;
			result.IPAddressResolved = last.IPAddressResolved;
			result.LastTime = last.Timestamp;
			// Null when the last run got no reply, so its unset average is not reported as a
			// roundtrip.
			result.RoundtripLast = last.PacketsReceived > 0 ? (long?)last.RoundtripAvg : null;
			result.PacketLossPercentageLast = last.PacketLossPercentage;
			return result;
		}
	}
}
