/*
 * Turns ping sensor results and snapshots into two data feeds and into log output. Feed 0 is the
 * roundtrip average and feed 1 is the packet loss percentage. The feed getters pick a field by
 * feed id. Log records and log blocks both use GetFriendlyIPDetails to label the device with its
 * resolved address. ComputeLogRecord maps a result code to a log type and a tagged message, and
 * both the result and snapshot log paths go through it. Binary detail requests are always rejected
 * with an exception.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Ping
{
	public class PingSensorServer : SensorServerBase<PingSensorDefinition, SensorSnapshot, SensorResult, StoragePeriodResult>
	{
		public int NumberOfCredentialSets { get { return PingSensor.NumberOfCredentialSets; } }

		/// <summary>
		/// Feed ids must match those declared in GetDataFeedDefinitions. Any id other than 0 or 1
		/// throws ArgumentException, and the same holds for the other three getters.
		/// </summary>
		protected override SensorValue GetDataFeedValueForDevicePeriod(PingSensorDefinition definition, short dataFeedId, SensorResult result)
		{
			switch (dataFeedId)
			{
				case 0: return SensorValueFactory.Long.FromValue(result.RoundtripAvg);
				case 1: return SensorValueFactory.Long.FromValue(result.PacketLossPercentage);
			}
			throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
		}

		/// <summary>
		/// Same feed mapping as for a device period, but it reads the nullable averages kept for a
		/// storage period.
		/// </summary>
		protected override SensorValue GetDataFeedValueForStoragePeriod(PingSensorDefinition definition, short dataFeedId, StoragePeriodResult result)
		{
			switch (dataFeedId)
			{
				case 0: return SensorValueFactory.Long.FromValue(result.RoundtripAvg);
				case 1: return SensorValueFactory.Long.FromValue(result.PacketLossPercentage);
			}
			throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
		}

		/// <summary>
		/// Reports the last single round (RoundtripLast and PacketLossPercentageLast) instead of
		/// the averages, stamped with result.LastTime.
		/// </summary>
		protected override SensorValueWithTimestamp GetLastDataFeedValueForDevicePeriod(PingSensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
		{
			switch (dataFeedId)
			{
				case 0: return SensorValueWithTimestamp.Long(result.LastTime, result.RoundtripLast);
				case 1: return SensorValueWithTimestamp.Long(result.LastTime, result.PacketLossPercentageLast);
			}
			throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
		}

		protected override SensorValue GetDataFeedValueForSnapshot(PingSensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
		{
			switch (dataFeedId)
			{
				case 0: return SensorValueFactory.Long.FromValue(snapshot.RoundtripAvg);
				case 1: return SensorValueFactory.Long.FromValue(snapshot.PacketLossPercentage);
			}
			throw new ArgumentException(string.Format("Unknown dataFeedId {0}", dataFeedId));
		}

		/// <summary>
		/// The ids 0 and 1 here are the keys the getters switch on. The formats "#,##0" with ms and
		/// "0" with % are the same ones ComputeLogRecord uses for its tags, so changing only one
		/// side makes feeds and log messages disagree.
		/// </summary>
		protected override IEnumerable<DataFeedDef> GetDataFeedDefinitions(PingSensorDefinition definition)
		{
			return new List<DataFeedDef>
			{
				new DataFeedDef
				{
					DataFeedId = 0,
					Description = "Ping Roundtrip (ms)",
					DisplayName = "Ping roundtrip",
					Type = DataFeedDefType.Long,
					UnitOfMeasurement = "ms",
					Format = "#,##0",
					RateUnit = RateUnitEnum.none,
					UnitAdjustmentFactor = 0,
					UseSpace = false
				},
				new DataFeedDef
				{
					DataFeedId = 1,
					Description = "Ping Packetloss %",
					DisplayName = "Ping packetloss",
					Type = DataFeedDefType.Long,
					UnitOfMeasurement = "%",
					Format = "0",
					RateUnit = RateUnitEnum.none,
					UnitAdjustmentFactor = 0,
					UseSpace = false
				}
			};
		}

		/// <summary>
		/// A null result gives an empty list. Otherwise it gives at most one JSON record, because
		/// ComputeLogRecord returns null when the definition is null or no message tag was built.
		/// </summary>
		public IEnumerable<string> GetLogRecordsForResult(PingSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
		{
			if (result == null)
			{
				return new List<string>();
			}

			var logRecord = ComputeLogRecord(definition, deviceAddress, SensorValueFactory.Long.FromValue(result.RoundtripAvg), SensorValueFactory.Integer.FromValue(result.PacketLossPercentage), 
				result.IPAddressResolved, result.ResultCode, result.ErrorCode, result.ErrorMessage, periodEndTimeUtc);

			return logRecord != null ? new List<string> { logRecord.ToJson() } : new List<string>();
		}

		/// <summary>
		/// Works like the result version, but takes the snapshot's non-nullable values and stamps
		/// the record with the timestampUtc supplied by the caller.
		/// </summary>
		public IEnumerable<string> GetLogRecordsForSnapshot(PingSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
		{
			if (snapshot == null)
			{
				return new List<string>();
			}

			var logRecord = ComputeLogRecord(definition, deviceAddress, SensorValueFactory.Long.FromValue(snapshot.RoundtripAvg), SensorValueFactory.Integer.FromValue(snapshot.PacketLossPercentage), 
				snapshot.IPAddressResolved, snapshot.ResultCode, snapshot.ErrorCode, snapshot.ErrorMessage, timestampUtc);

			return logRecord != null ? new List<string> { logRecord.ToJson() } : new List<string>();
		}


		/// <summary>
		/// Maps the raw result code to a log type (0 OK, 1 warning, 2 error) and a tag string whose
		/// first item names the message. The quality codes produce a record only when the value
		/// they report HasValue; otherwise resultTag stays null and the method returns null.
		/// </summary>
		private LogRecord ComputeLogRecord(PingSensorDefinition definition, string deviceAddress, SensorValue roundTripAvg, SensorValue packetLossPercentage, 
			string ipAddressResolved, short resultCode, int errorCode, string errorMessage, DateTime timestampUtc)
		{
			if (definition == null)
			{
				return null;
			}

			// calculate log record
			var resultCodeEnum = (ResultCode)resultCode;
			// 3 is only the starting value. Every path that sets resultTag also sets 0, 1 or 2, so
			// a returned record never carries 3.
			short logResult = 3;
			string logTagRroundTipAverage = string.Empty, logTagPacketLossPercentage = string.Empty, logTagErrorLevel = string.Empty;
			string resultTag = null;
			// Built once for most cases. The hostname lookup and invalid address cases below tag
			// the raw deviceAddress instead.
			var logTagDeviceAddress = LanguageTagHelper.CreateLiteralTag(this.GetFriendlyIPDetails(deviceAddress, ipAddressResolved));

			switch (resultCodeEnum)
			{
				case ResultCode.OK:
					if (roundTripAvg.HasValue)
					{
						logResult = 0;
						logTagRroundTipAverage = LanguageTagHelper.CreateSensorValueTag(roundTripAvg, "#,##0", "ms");
						logTagPacketLossPercentage = LanguageTagHelper.CreateSensorValueTag(packetLossPercentage, "0", "%");
						resultTag = string.Format("(LogOK,{0},{1},{2})", logTagDeviceAddress, logTagRroundTipAverage, logTagPacketLossPercentage);
					}
					break;

				case ResultCode.RoundtripWarning:
					if (roundTripAvg.HasValue)
					{
						logResult = 1;
						logTagRroundTipAverage = LanguageTagHelper.CreateSensorValueTag(roundTripAvg, "#,##0", "ms");
						// The configured threshold is shown next to the measured value. For
						// example, an average of 250 ms against a warning level of 200 gives LOGWR
						// with tags for 250 ms and 200 ms.
						logTagErrorLevel = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.RoundtripWarningLevel), "#,##0", "ms");
						resultTag = string.Format("(LOGWR,{0},{1},{2})", logTagDeviceAddress, logTagRroundTipAverage, logTagErrorLevel);
					}
					break;

				case ResultCode.RoundtripError:
					if (roundTripAvg.HasValue)
					{
						logResult = 2;
						logTagRroundTipAverage = LanguageTagHelper.CreateSensorValueTag(roundTripAvg, "#,##0", "ms");
						logTagErrorLevel = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.RoundtripErrorLevel), "#,##0", "ms");
						resultTag = string.Format("(LOGER,{0},{1},{2})", logTagDeviceAddress, logTagRroundTipAverage, logTagErrorLevel);
					}
					break;

				case ResultCode.PacketLossWarning:
					if (packetLossPercentage.HasValue)
					{
						logResult = 1;
						logTagPacketLossPercentage = LanguageTagHelper.CreateSensorValueTag(packetLossPercentage, "0", "%");
						// Packet loss cases follow the same pattern, comparing the measured
						// percentage with the percentage level taken from the definition.
						logTagErrorLevel = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.PacketLossWarningLevelPercent), "0", "%");
						resultTag = string.Format("(LOGWP,{0},{1},{2})", logTagDeviceAddress, logTagPacketLossPercentage, logTagErrorLevel);
					}
					break;

				case ResultCode.PacketLossError:
					if (packetLossPercentage.HasValue)
					{
						logResult = 2;
						logTagPacketLossPercentage = LanguageTagHelper.CreateSensorValueTag(packetLossPercentage, "0", "%");
						logTagErrorLevel = LanguageTagHelper.CreateSensorValueTag(SensorValueFactory.Integer.FromValue(definition.PacketLossErrorLevelPercent), "0", "%");
						resultTag = string.Format("(LOGEL,{0},{1},{2})", logTagDeviceAddress, logTagPacketLossPercentage, logTagErrorLevel);
					}
					break;

				case ResultCode.HostnameLookupError:
					logResult = 2;
					// Unlike the quality cases, the error cases need no measured value and always
					// produce a record.
					resultTag = string.Format("(LOGED,{0},{1})", LanguageTagHelper.CreateLiteralTag(deviceAddress), LanguageTagHelper.CreateLiteralTag(errorCode));
					break;

				case ResultCode.InvalidIpAddressError:
					logResult = 2;
					resultTag = string.Format("(LOGEI,{0})", LanguageTagHelper.CreateLiteralTag(deviceAddress));
					break;

				case ResultCode.TimeoutError:
					logResult = 2;
					resultTag = string.Format("(LOGET,{0})", logTagDeviceAddress);
					break;

				case ResultCode.PingError:
					logResult = 2;
					resultTag = string.Format("(LOGEP,{0},{1},{2})", logTagDeviceAddress, LanguageTagHelper.CreateLiteralTag(errorMessage), LanguageTagHelper.CreateLiteralTag(errorCode));
					break;

				// Any code outside ResultCode, for example 12345, still yields an error record
				// that carries the raw code, the message and the error code.
				default:
					logResult = 2;
					resultTag = string.Format("(LOGU,{0},{1},{2},{3})", logTagDeviceAddress, LanguageTagHelper.CreateLiteralTag(resultCode), 
						LanguageTagHelper.CreateLiteralTag(errorMessage), LanguageTagHelper.CreateLiteralTag(errorCode));
					break;
			}

			// Only a built tag yields a record; a non-null record also carries the caller's
			// timestamp and the original short code.
			if (!string.IsNullOrWhiteSpace(resultTag))
			{
				return new LogRecord
				{
					DeviceLogTypeId = logResult,
					ResultCode = resultCode,
					Message = resultTag,
					TimestampUtc = timestampUtc
				};
			}

			return null;
		}

		/// <summary>
		/// A null result gives no blocks. Otherwise an ErrorInfo block comes first, only for non-OK
		/// codes, and then a PingOverview block always follows. Missing averages are written as 0,
		/// and Convert.ToInt32 throws OverflowException for values beyond the int range.
		/// </summary>
		public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(PingSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc,
			short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
		{
			if (result != null)
			{
				var blocks = new List<Tuple<string, string>>();

				// error info
				if (result.ResultCode != (short)ResultCode.OK)
				{
					var errorInfoData = new ErrorInfoData()
					{
						ResultCode = result.ResultCode,
						ErrorCode = result.ErrorCode,
						ErrorMessage = result.ErrorMessage,
					};

					blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
				}

				// ping overview
				var pingOverviewData = new PingOverviewData
				{
					IPAddressResolved = this.GetFriendlyIPDetails(deviceAddress, result.IPAddressResolved),
					RoundtripAvg = Convert.ToInt32(result.RoundtripAvg.HasValue ? result.RoundtripAvg : 0),
					RoundtripMin = Convert.ToInt32(result.RoundtripMin),
					RoundtripMax = Convert.ToInt32(result.RoundtripMax),
					PacketsSent = result.PacketsSent,
					PacketsReceived = result.PacketsReceived,
					PacketsLost = result.PacketsLost,
					PacketLossPercentage = Convert.ToInt32(result.PacketLossPercentage.HasValue? result.PacketLossPercentage : 0),
					LastTime = result.LastTime.ToString(),
				};

				blocks.Add(new Tuple<string, string>("PingOverview", pingOverviewData.ToJson()));

				return blocks;
			}

			return new List<Tuple<string, string>>();
		}

		/// <summary>
		/// Matches the result version, except that LastTime comes from the supplied timestampUtc
		/// rather than from the snapshot.
		/// </summary>
		public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(PingSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc, 
			short detailCode, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
		{
			if (snapshot != null)
			{
				var blocks = new List<Tuple<string, string>>();

				// error info
				if (snapshot.ResultCode != (short)ResultCode.OK)
				{
					var errorInfoData = new ErrorInfoData()
					{
						ResultCode = snapshot.ResultCode,
						ErrorCode = snapshot.ErrorCode,
						ErrorMessage = snapshot.ErrorMessage,
					};

					blocks.Add(new Tuple<string, string>("ErrorInfo", errorInfoData.ToJson()));
				}

				// ping overview
				var pingOverviewData = new PingOverviewData
				{
					IPAddressResolved = this.GetFriendlyIPDetails(deviceAddress, snapshot.IPAddressResolved),
					RoundtripAvg = Convert.ToInt32(snapshot.RoundtripAvg),
					RoundtripMin = Convert.ToInt32(snapshot.RoundtripMin),
					RoundtripMax = Convert.ToInt32(snapshot.RoundtripMax),
					PacketsSent = snapshot.PacketsSent,
					PacketsReceived = snapshot.PacketsReceived,
					PacketsLost = snapshot.PacketsLost,
					PacketLossPercentage = snapshot.PacketLossPercentage,
					LastTime = timestampUtc.ToString(),
				};

				blocks.Add(new Tuple<string, string>("PingOverview", pingOverviewData.ToJson()));

				return blocks;
			}

			return new List<Tuple<string, string>>();
		}

		/// <summary>
		/// Always throws InvalidOperationException, because this sensor offers no binary details
		/// for any detail code or binary id.
		/// </summary>
		public Tuple<string, string, byte[]> GetBinaryForResult(PingSensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndUtc,
			short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
		{
			throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
		}

		/// <summary>
		/// Always throws InvalidOperationException for snapshots too, naming the requested detail
		/// code and binary id.
		/// </summary>
		public Tuple<string, string, byte[]> GetBinaryForSnapshot(PingSensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, 
			DateTime timestampUtc, short detailCode, string binaryId, Func<Guid, string> blobText, Func<Guid, byte[]> blobBinary)
		{
			throw new InvalidOperationException(string.Format("No binary available for detail code {0} and binary ID '{1}'.", detailCode, binaryId));
		}

		/// <summary>
		/// Returns "h [a]" for host h resolved to a different address a. It returns only h when
		/// both are equal, whichever one is non-empty when the other is empty, and an empty string
		/// when both are empty.
		/// </summary>
		private string GetFriendlyIPDetails(string host, string ipAddressResolved)
		{
			string ipDetails = string.Empty;

			if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(ipAddressResolved))
			{
				if (host == ipAddressResolved)
				{
					ipDetails = host;
				}
				else
				{
					ipDetails = host + " [" + ipAddressResolved + "]";
				}
			}
			else if (!string.IsNullOrEmpty(ipAddressResolved))
			{
				ipDetails = ipAddressResolved;
			}
			else if (!string.IsNullOrEmpty(host))
			{
				ipDetails = host;
			}

			return ipDetails;
		}
	}
}
