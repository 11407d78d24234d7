using System;
using System.Collections.Generic;
using System.Linq;

using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// Represents the server-side part of the sensor.
	/// <PreCompile>
	/// SensorHelper
	/// </PreCompile>
	/// </summary>
	public class AgentWatcherSensorServer
	{
		/// <summary>
		/// The number of credential sets that this sensor requires. 
		/// </summary>
		/// <remarks>
		/// <para>This number determines how many "blue shield sets" are shown in the sensor's credentials dialog.</para>
		/// <para>To link a set of credentials, configure this property to a zero or higher value.</para>
		/// <para>To not use credentials at all, set this property to -1.</para> 
		/// <para>Optionally a sensor can implement Validate(Definitions, ...) method that will verify if correct credentials are set (one can access CredentialsCaption for location specific credentials or Credentials class by indexer directly).</para>	
		/// <para>To "re-use" the username/password fields in the normal sensor dialogs, ensure the following attributes are set on your sensor definition: [DefinitionPropertiesLocation(eDefinitionPropertiesLocation.Credentials)] and optionally [DefinitionPropertiesLocation(eDefinitionPropertiesLocation.Availability)].</para>
		/// </remarks>
		public int NumberOfCredentialSets
		{
			get
			{
				// Zero, not -1, so by the remarks above the sensor keeps a credential link.
				return 0;
			}
		}

		/// <summary>
		/// Maps the given status - OK, ERROR or WARNING - to a state.
		/// </summary>
		/// <param name="definition">Sensor definition</param>
		/// <param name="status">status result</param>
		/// <param name="snapshot">Snapshot</param>
		public short CalculateStatus(SensorDefinition definition, string status, SensorSnapshot snapshot)
		{
			// Matching is exact and case-sensitive. "ok", null or any unlisted text all map to 3,
			// the same as UNKNOWN.
			switch (status)
			{
				case "OK":
					return 0;

				case "WARNING":
					return 1;

				case "ERROR":
					return 2;

				case "UNKNOWN":
				default:
					return 3;
			}
		}

		/// <summary>
		/// Implements how to get from the Result class to the right values shown in the dashboards.
		/// </summary>
		/// <param name="definition">The current sensor definition</param>
		/// <param name="dataFeedId">The current datafeedId</param>
		/// <param name="result">The sensor result.</param>
		/// <returns></returns>
		public string GetDataFeedValue(SensorDefinition definition, short dataFeedId, SensorResult result)
		{
			// Every feed reports integer zero here. Only GetLastDataFeedValue reads the result's
			// counts.
			return SensorValueFactory.Create(DataFeedDefType.Integer, 0).ToString();
		}

		/// <summary>
		/// Return the sub period values for given datafeed id for the result.<para/>
		/// e.g.<para/>
		/// If the current value contains a sub period value you can return a dictionary of period names and values e.g.<para/>
		/// { 1 -> "503 Http Service Unavailable", 2 -> "300 File not found" }<para/>
		/// you can use the provided extension to build from a MetricDictionary this value<para/>
		/// result.SubPeriodValues.CreateMax(d => d.ErrorCode);
		/// 
		/// </summary>
		/// <param name="definition">The current sensor definition</param>
		/// <param name="dataFeedId">The current datafeedId</param>
		/// <param name="result">The sensor result.</param>
		/// <returns></returns>
		public Dictionary<int, string> GetSubPeriodValues(SensorDefinition definition, short dataFeedId, SensorResult result)
		{
			// No sub-period values for any feed.
			return new Dictionary<int, string>();
		}

		/// <summary>
		/// Computes the last value
		/// </summary>
		/// <param name="definition">The sensor definition.</param>
		/// <param name="dataFeedId">The current datafeedId</param>
		/// <param name="result">The snapshot result.</param>
		/// <param name="periodEndTimeUtc">The current period in UTC time.</param>
		/// <returns>
		/// The last value for a datafeed
		/// </returns>
		public string GetLastDataFeedValue(SensorDefinition definition, short dataFeedId, SensorResult result, DateTime periodEndTimeUtc)
		{
			// Ids must match those declared in GetDataFeedDefs: 0 is the sensor count and 1 is the
			// device count. Any other id throws.
			switch (dataFeedId)
			{
				case 0:
					// Stamped with the period end rather than the current time.
					return SensorValueWithTimestamp.Integer(NullableDateTime.Create(periodEndTimeUtc), result.NumberOfSensors).ToString();

				case 1:
					return SensorValueWithTimestamp.Integer(NullableDateTime.Create(periodEndTimeUtc), result.NumberOfDevices).ToString();
			}
			throw new InvalidOperationException($"Invalid DataFeedId {dataFeedId}.");
		}

		/// <summary>
		/// Computes snapshot values.
		/// </summary>
		/// <param name="definition">The sensor definition.</param>
		/// <param name="dataFeedId">The current datafeedId</param>
		/// <param name="snapshot">The snapshot result.</param>
		/// <returns>
		/// The snapshot value for a datafeed
		/// </returns>
		public string GetSnapshotValue(SensorDefinition definition, short dataFeedId, SensorSnapshot snapshot)
		{
			// Every feed reports integer zero for a snapshot, whatever the id.
			return SensorValueFactory.Create(DataFeedDefType.Integer, 0).ToString();
		}

		/// <summary>
		/// Called when definition is created for given device and used to create datafeed definitions used to gather data and render in client.
		/// </summary>
		/// <param name="definition">The sensor definition.</param>
		public IEnumerable<string> GetDataFeedDefs(SensorDefinition definition)
		{
			// Ids 0 and 1 declared here are the ones GetLastDataFeedValue switches on. A new feed
			// needs a matching case there, or asking for its value throws.
			return new List<string>(new[] {
						new DataFeedDef()
						{
							DataFeedId = 0,
							Description = "Number of sensors in use",
							DisplayName = "# sensors in use",
							Type = DataFeedDefType.Integer,
							Format = "N0",
							UnitOfMeasurement = string.Empty
						}.ToJson(),
						new DataFeedDef()
						{
							DataFeedId = 1,
							Description = "Number of devices in use",
							DisplayName = "# devices in use",
							Type = DataFeedDefType.Integer,
							Format = "N0",
							UnitOfMeasurement = string.Empty
						}.ToJson(),
					});
		}

		/// <summary>
		/// Implement this methods to feed log records corresponding with a server response.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="result">The sensor result.</param>
		/// <param name="periodEndTimeUtc">The simulation's UTC timestamp for when the sensor result occurred.</param>
		/// <returns>Returns list of serialized device logs (from object DeviceLogMessage).</returns>
		/// <remarks>
		/// All parameters remain available at the client for GetStatusInformation, so parameters beyond this "server timestamp" can arrive "out of sync", that is why we persist this timestamp as well.
		///
		/// Since "log entries" can arrive out-of-sync, this can also affect the log entries in a block emitted for a certain bucket.<br/>
		/// a) Log entries in generated blocks can show up in a different bucket (you see a handful new entries in a 5m bucket just miltliple seconds after the bucket time).<br/>
		/// b) Log entries can exceed the bucket time since they are added out-of-sync (some log entries are calculated 30 seconds after the initial timestamp in the previous 5m bucket).<br/>
		/// c) Sensors should NEVER produce a log-entry with a timestamp attached that is in the future (after "now").<br/>
		/// </remarks>
		public IEnumerable<string> GetLogRecordsForResult(SensorDefinition definition, string deviceAddress, SensorResult result, DateTime periodEndTimeUtc)
		{
			// A null result yields no records rather than throwing.
			if (result == null)
			{
				return new List<string>();
			}

			var logRecords = new List<LogRecord>();
			// Result tokens carry the St prefix. For example, Stopped gives the token "StS" and
			// the message "(StS)".
			string token = $"St{GetToken(result.Reason)}";
			var resultCode = GetResultCode(result.Reason);
			short deviceLogTypeId = GetDeviceLogType(result.Reason);
			var message = $"({token})";

			// Exactly one record per result, stamped with the period end.
			logRecords.Add(new LogRecord { DeviceLogTypeId = deviceLogTypeId, Message = message, TimestampUtc = periodEndTimeUtc, ResultCode = (short)resultCode });

			return logRecords.Select(lr => lr.ToJson());
		}

		/// <summary>
		/// Implement this methods to feed log records corresponding with a server response.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="status">The server worker's calculated status.</param>
		/// <param name="snapshot">The sensor snapshot.</param>
		/// <param name="timestampUtc">The simulation's UTC timestamp for when the sensor result occurred.</param>
		/// <returns>Returns list of serialized device logs (from object DeviceLogMessage).</returns>
		/// <remarks>
		/// All parameters remain available at the client for GetStatusInformation, so parameters beyond this "server timestamp" can arrive "out of sync", that is why we persist this timestamp as well.
		///
		/// Since "log entries" can arrive out-of-sync, this can also affect the log entries in a block emitted for a certain bucket.<br/>
		/// a) Log entries in generated blocks can show up in a different bucket (you see a handful new entries in a 5m bucket just miltliple seconds after the bucket time).<br/>
		/// b) Log entries can exceed the bucket time since they are added out-of-sync (some log entries are calculated 30 seconds after the initial timestamp in the previous 5m bucket).<br/>
		/// c) Sensors should NEVER produce a log-entry with a timestamp attached that is in the future (after "now").<br/>
		/// </remarks>
		public IEnumerable<string> GetLogRecordsForSnapshot(SensorDefinition definition, string deviceAddress, string status, SensorSnapshot snapshot, DateTime timestampUtc)
		{
			var logRecords = new List<LogRecord>();

			// When SecondsElapsed gives no value the tag falls back to "?". For example, an
			// Expired snapshot without elapsed time gives "(LogExp,?)".
			var elapsedSeconds = SensorValueFactory.Integer.FromValue(snapshot.SecondsElapsed);
			string elapsedSecondsTag;
			if (elapsedSeconds.HasValue)
			{
				// Formats the value as a whole number with an "s" unit.
				elapsedSecondsTag = LanguageTagHelper.CreateSensorValueTag(elapsedSeconds, "N0", "s", RateUnitEnum.none, 0, true);
			}
			else
			{
				elapsedSecondsTag = "?";
			}

			// Snapshot tokens carry the Log prefix, so they differ from result tokens: Paused
			// gives "LogP" here and "StP" for a result.
			string token = $"Log{GetToken(snapshot.Reason)}";
			short deviceLogTypeId = GetDeviceLogType(snapshot.Reason);
			var resultCode = GetResultCode(snapshot.Reason);
			var message = $"({token},{elapsedSecondsTag})";

			// Exactly one record per snapshot, stamped with the given timestamp.
			logRecords.Add(new LogRecord { DeviceLogTypeId = deviceLogTypeId, Message = message, TimestampUtc = timestampUtc, ResultCode = (short)resultCode });

			return logRecords.Select(lr => lr.ToJson());
		}

		/// <summary>
		/// OK maps to the enum's default value rather than a named member. Any unlisted reason maps
		/// to Unknown.
		/// </summary>
		private static AgentWatcherResultCodeEnum GetResultCode(ReasonEnum reason)
		{
			switch (reason)
			{
				case ReasonEnum.Unknown:
					return AgentWatcherResultCodeEnum.Unknown;
				case ReasonEnum.Stopped:
					return AgentWatcherResultCodeEnum.Stopped;
				case ReasonEnum.Paused:
					return AgentWatcherResultCodeEnum.Paused;
				case ReasonEnum.Expired:
					return AgentWatcherResultCodeEnum.Expired;
				case ReasonEnum.OK:
					return default(AgentWatcherResultCodeEnum);
				case ReasonEnum.NotInitialized:
					return AgentWatcherResultCodeEnum.NotInitalized;
				default:
					return AgentWatcherResultCodeEnum.Unknown;
			}
		}

		/// <summary>
		/// GetResultCode, GetDeviceLogType and GetToken switch on the same reasons, so keep all
		/// three in step when a reason is added. Here, an unlisted reason falls into the same group
		/// as Stopped, Paused and Expired.
		/// </summary>
		private static short GetDeviceLogType(ReasonEnum reason)
		{
			switch (reason)
			{
				case ReasonEnum.Unknown:
					return 3;
				case ReasonEnum.Stopped:
					return 2;
				case ReasonEnum.Paused:
					return 2;
				case ReasonEnum.Expired:
					return 2;
				case ReasonEnum.OK:
					return 0;
				case ReasonEnum.NotInitialized:
					return 3;
				default:
					return 2;
			}
		}

		/// <summary>
		/// An unlisted reason shares the "U" token with Unknown, so the two cannot be told apart in
		/// messages.
		/// </summary>
		private static string GetToken(ReasonEnum reason)
		{
			switch (reason)
			{
				case ReasonEnum.Unknown:
					return "U";
				case ReasonEnum.Stopped:
					return "S";
				case ReasonEnum.Paused:
					return "P";
				case ReasonEnum.Expired:
					return "Exp";
				case ReasonEnum.OK:
					return "OK";
				case ReasonEnum.NotInitialized:
					return "NI";
				default:
					return "U";
			}
		}

		/// <summary>
		/// Implement this method to feed log blocks or enhance the client view with useful overlay information.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="result">The sensor result.</param>
		/// <param name="periodEndUtc">The UTC timestamp when the sensor data was collected (that might be queued).</param>
		/// <param name="detailCode">Detail code for the client (>=2000 means "any value", else must match exact with GetLogBlocksForResult).</param>
		/// <param name="blobText">Text retrieval service.</param>
		/// <param name="blobBinary">Binary retrieval service.</param>
		/// <returns>Returns a list of key-value pairs, NOT serialized yet.<br></br>
		/// a) The "Key" is the detail code.<br></br>
		/// b) The "Value" is a JSON array with values that the client understands </returns>
		public IEnumerable<Tuple<string, string>> GetLogBlocksForResult(SensorDefinition definition,
		                                                                string deviceAddress,
		                                                                SensorResult result,
		                                                                DateTime periodEndUtc,
		                                                                short detailCode,
		                                                                Func<Guid, string> blobText,
		                                                                Func<Guid, byte[]> blobBinary)
		{
			// No log blocks for any detail code.
			return new List<Tuple<string, string>>();
		}

		/// <summary>
		/// Implement this method to feed log blocks or enhance the client view with useful overlay information.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="status">The server worker's calculated status.</param>
		/// <param name="snapshot">The sensor snapshot.</param>
		/// <param name="timestampUtc">The UTC timestamp when the sensor data was collected (that might be queued).</param>
		/// <param name="detailCode">Detail code for the client (>=2000 means "any value", else must match exact with GetLogBlocksForSnapshot).</param>
		/// <param name="blobText">Text retrieval service.</param>
		/// <param name="blobBinary">Binary retrieval service.</param>
		/// <returns>Returns list of string elements (key corresponding with detail-code of this snapshot; value serialized with elements that the client understands).</returns>
		public IEnumerable<Tuple<string, string>> GetLogBlocksForSnapshot(SensorDefinition definition,
		                                                                  string deviceAddress,
		                                                                  string status,
		                                                                  SensorSnapshot snapshot,
		                                                                  DateTime timestampUtc,
		                                                                  short detailCode,
		                                                                  Func<Guid, string> blobText,
		                                                                  Func<Guid, byte[]> blobBinary)
		{
			// No log blocks for any detail code.
			return new List<Tuple<string, string>>();
		}

		/// <summary>
		/// Implement this method to feed binaries corresponding with one of the values from LogRecord.BinaryDetails.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="result">The sensor result.</param>
		/// <param name="periodEndUtc">The UTC timestamp when the sensor data was collected (that might be queued).</param>
		/// <param name="detailCode">Detail-code.</param>
		/// <param name="binaryId">Corresponds to the key over at LogRecord.BinaryDetails.</param>
		/// <param name="blobText">Text retrieval service.</param>
		/// <param name="blobBinary">Binary retrieval service.</param>
		/// <returns>Returns a tuple with (Content-Type, Filename, BinaryData).</returns>
		public Tuple<string, string, byte[]> GetBinaryForResult(SensorDefinition definition,
		                                                        string deviceAddress,
		                                                        SensorResult result,
		                                                        DateTime periodEndUtc,
		                                                        short detailCode,
		                                                        string binaryId,
		                                                        Func<Guid, string> blobText,
		                                                        Func<Guid, byte[]> blobBinary)
		{
			// The records built above set no binary details, so every binary request throws.
			throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
		}

		/// <summary>
		/// Implement this method to feed binaries corresponding with one of the values from LogRecord.BinaryDetails.
		/// </summary>
		/// <param name="definition">This sensor's definition.</param>
		/// <param name="deviceAddress">The full device address of the device emitting the deviceLog.</param>
		/// <param name="status">The server worker's calculated status.</param>
		/// <param name="snapshot">The sensor snapshot.</param>
		/// <param name="timestampUtc">The simulation's UTC timestamp.</param>
		/// <param name="detailCode">Detail-code.</param>
		/// <param name="binaryId">Corresponds to the key over at LogRecord.BinaryDetails.</param>
		/// <param name="blobText">Text retrieval service.</param>
		/// <param name="blobBinary">Binary retrieval service.</param>
		/// <returns>Returns a tuple with (Content-Type, Filename, BinaryData).</returns>
		public Tuple<string, string, byte[]> GetBinaryForSnapshot(SensorDefinition definition,
		                                                          string deviceAddress,
		                                                          string status,
		                                                          SensorSnapshot snapshot,
		                                                          DateTime timestampUtc,
		                                                          short detailCode,
		                                                          string binaryId,
		                                                          Func<Guid, string> blobText,
		                                                          Func<Guid, byte[]> blobBinary)
		{
			// Snapshot records set no binary details either, so every request throws.
			throw new InvalidOperationException($"No binary available for detail code {detailCode} and binary ID '{binaryId}'.");
		}
	}
}
