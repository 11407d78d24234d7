using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper.Linux;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Linux.Network
{
    /// <summary>
    /// Linux Sensor for network statistics monitoring.
    /// Determines the number of bytes received and transmitted on a specified network interface per second.
    /// </summary>
    [DependenciesAttribute("Renci.SshNet:2016.1.0.0,SshNet.Security.Cryptography:1.2.0.0,System.ComponentModel.Annotations:4.2.1.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows,Linux")]
    [AgentSensorType("Linux.Network", "F49A263F-45A5-4B0B-B816-E42E1AE85624", 0)]
    public class LinuxNetworkSensor : LinuxSensorBase<LinuxNetworkSensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample, SensorSnapshot>
    {
        /// <summary>
        /// Check whether the Sample is within the limits that are provided in the sensor definition
        /// Set the sensor status to Error or Warning, when thresholds have been exceeded
        /// </summary>
        protected override void CheckLimits(Sample sample)
        {
            //only check warning and error limit when no error has occurred during command execution
            if (_state.LastSensorStatus == "OK")
            {
                //check warning level
                if (_definition.WarningLevel.HasValue && sample.BytesTotalPerSecond > _definition.WarningLevel * 1024)
                    SetStatus("WARNING", 11110, 0, string.Empty);

                //check error level
                if (_definition.ErrorLevel.HasValue && sample.BytesTotalPerSecond > _definition.ErrorLevel * 1024)
                    SetStatus("ERROR", 11111, 0, string.Empty);
            }
        }

        /// <summary>
        /// Execute the Linux command
        /// Parse the Linux command and create a Sample
        /// </summary>
        /// <returns>Sample, a single measurement from the Linux command</returns>
        protected override Sample ExecuteCommand(TimeSpan localTimeOffset)
        {
            //Get command result
            LinuxCommandResult commandResult = GetLinuxCommand().ExecuteCommand("cat /proc/net/dev", _deviceAddress, _credentials[0].Item1, _credentials[0].Item2);
            Sample sample = null;

            //get current time
            var currentTime = NullableDateTime.UtcNow(localTimeOffset);

            if (commandResult.Success)
            {
                if (!string.IsNullOrEmpty(commandResult.CommandResult))
                {
                    // Split per newline to determine total output
                    string[] lines = commandResult.CommandResult.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    //Determine which line should be used for measurement based on the specified network interface
                    bool networkInterfaceFound = false;
                    foreach (string line in lines)
                    {
                        //Split per space, tab to determine network interface output items
                        string[] outputItems = line.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        //Remove configured network interface from output and check with provided network interface
                        if (outputItems[0].TrimEnd(new char[] { ' ', ':', '\t' }).Equals(_definition.NetworkInterface, StringComparison.OrdinalIgnoreCase))
                        {
                            networkInterfaceFound = true;

                            //Determine number of bytes received
                            long.TryParse(outputItems[1], out long nrOfBytesReceived);

                            //Determine number of bytes transmitted
                            long.TryParse(outputItems[9], out long nrOfBytesTransmitted);

                            //Determine number of packets trasmitted
                            long.TryParse(outputItems[10], out long nrOfPacketsTransmitted);

                            //Determine number of packets received
                            long.TryParse(outputItems[2], out long nrOfPacketsReceived);

                            //create sample based on last state
                            if (_state.LastTotalBytesReceived != null && _state.LastTotalBytesSent != null
                                && _state.LastTotalPacketsReceived != null && _state.LastTotalPacketsSent != null &&
                                _state.LastTimestampUtc.HasValue)
                            {
                                long secondsFromLastSensorRun = (long)currentTime.Value.Subtract(_state.LastTimestampUtc.Value).TotalSeconds;

                                if (secondsFromLastSensorRun > 0)
                                {
                                    //if numbers are lower than before -> overflow -> set difference to add
                                    long nrOfBytesReceivedOverflow = _state.LastTotalBytesReceived > nrOfBytesReceived ? uint.MaxValue : 0;
                                    long nrOfBytesSentOverflow = _state.LastTotalBytesSent > nrOfBytesTransmitted ? uint.MaxValue : 0;
                                    long nrOfPacketsReceivedOverflow = _state.LastTotalPacketsReceived > nrOfPacketsReceived ? uint.MaxValue : 0;
                                    long nrOfPacketsSentOverflow = _state.LastTotalPacketsSent > nrOfPacketsTransmitted ? uint.MaxValue : 0;

                                    long nrOfBytesReceivedPerSecond = (nrOfBytesReceived - _state.LastTotalBytesReceived.Value + nrOfBytesReceivedOverflow) / secondsFromLastSensorRun;
                                    long nrOfBytesSentPerSecond = (nrOfBytesTransmitted - _state.LastTotalBytesSent.Value + nrOfBytesSentOverflow) / secondsFromLastSensorRun;
                                    long nrOfBytesTotalPerSecond = (nrOfBytesReceived + nrOfBytesTransmitted - _state.LastTotalBytesReceived.Value - _state.LastTotalBytesSent.Value + nrOfBytesReceivedOverflow + nrOfBytesSentOverflow) / secondsFromLastSensorRun;

                                    long nrOfPacketsReceivedPerSecond = (nrOfPacketsReceived - _state.LastTotalPacketsReceived.Value + nrOfPacketsReceivedOverflow) / secondsFromLastSensorRun;
                                    long nrOfPacketsSentPerSecond = (nrOfPacketsTransmitted - _state.LastTotalPacketsSent.Value + nrOfPacketsSentOverflow) / secondsFromLastSensorRun;
                                    long nrOfPacketsTotalPerSecond = (nrOfPacketsReceived + nrOfPacketsTransmitted - _state.LastTotalPacketsReceived.Value - _state.LastTotalPacketsSent.Value + nrOfPacketsReceivedOverflow + nrOfPacketsSentOverflow) / secondsFromLastSensorRun;

                                    sample = new Sample()
                                    {
                                        BytesTotalPerSecond = nrOfBytesTotalPerSecond,
                                        BytesReceivedPerSecond = nrOfBytesReceivedPerSecond,
                                        BytesSentPerSecond = nrOfBytesSentPerSecond,

                                        PacketsTotalPerSecond = nrOfPacketsTotalPerSecond,
                                        PacketsReceivedPerSecond = nrOfPacketsReceivedPerSecond,
                                        PacketsSentPerSecond = nrOfPacketsSentPerSecond
                                    };
                                }

                                SetStatus("OK", 0, 0, string.Empty);
                            }

                            //update state with new values
                            _state.LastTotalBytesReceived = nrOfBytesReceived;
                            _state.LastTotalBytesSent = nrOfBytesTransmitted;
                            _state.LastTotalPacketsReceived = nrOfPacketsReceived;
                            _state.LastTotalPacketsSent = nrOfPacketsTransmitted;
                            _state.LastTimestampUtc = currentTime.Value;

                            break;
                        }
                    }

                    if (!networkInterfaceFound)
                        SetStatus("ERROR", 11112, 0, "Could not find network interface '" + _definition.NetworkInterface + "'");
                }
                else
                {
                    SetStatus("ERROR", 11106, 0, string.Empty);
                }
            }
            else
            {
                switch (commandResult.ResultCode)
                {
                    case LinuxCommandResultCode.InvalidHost:
                        SetStatus("ERROR", 11101, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.HostnameLookupError:
                        SetStatus("ERROR", 11102, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.ConnectionError:
                        SetStatus("ERROR", 11103, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.AuthenticationError:
                        SetStatus("ERROR", 11104, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    case LinuxCommandResultCode.ExecuteTimeout:
                        SetStatus("ERROR", 11105, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                    default:
                        SetStatus("ERROR", 11107, commandResult.ErrorCode, commandResult.ErrorMessage);
                        break;
                }
            }

            //set last ip address resolved
            _state.LastIPAddressResolved = commandResult.IPAddressResolved;

            return sample;
        }

        /// <summary>
        /// Check if SensorResultCode is allowed to be ignored
        /// </summary>
        protected override bool CanBeIgnored(short resultCode)
        {
            return resultCode <= 11107;
        }

        /// <summary>
        /// Get result code when host is invalid
        /// </summary>
        protected override short GetInvalidHostResultCode()
        {
            return 11101;
        }

        protected override short GetErrorIgnoredResultCode()
        {
            return 11108;
        }

        /// <summary>
        /// Calculate the SensorResult, the collection of all the Samples is informed and should be used to calculate the SensorResult
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            SensorResult result = new SensorResult()
            {
                ResultCode = state.LastSensorResultCode,
                ErrorCode = state.LastSensorErrorCode,
                ErrorMessage = state.LastSensorErrorMessage,
                LastTime = NullableDateTime.Create(state.LastTimestampUtc),
                IPAddressResolved = _state.LastIPAddressResolved
            };

            //calculate average of samples
            //use cast (long) to throw away any decimals
            List<Sample> samples = state.Samples;
            if (samples != null && samples.Count > 0)
            {
                result.TotalBytesReceived = state.LastTotalBytesReceived;
                result.TotalBytesSent = state.LastTotalBytesSent;
                result.TotalPacketsReceived = state.LastTotalPacketsReceived;
                result.TotalPacketsSent = state.LastTotalPacketsSent;

                result.KBytesReceivedPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesReceivedPerSecond));
                result.KBytesSentPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesSentPerSecond));
                result.KBytesTotalPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesTotalPerSecond));

                result.PacketsReceivedPerSecond = (long)samples.Average(s => s.PacketsReceivedPerSecond);
                result.PacketsSentPerSecond = (long)samples.Average(s => s.PacketsSentPerSecond);
                result.PacketsTotalPerSecond = (long)samples.Average(s => s.PacketsTotalPerSecond);
            }

            return result;
        }

        /// <summary>
        /// Calculate the StoragePeriodResult, the collection of all the Samples in the measurement period is informed and
        /// should be used to calculate the StoragePeriodResult
        /// </summary>
        protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            return new StoragePeriodResult()
            {
                KBytesReceivedPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesReceivedPerSecond)),
                KBytesSentPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesSentPerSecond)),
                KBytesTotalPerSecond = BytesToKilobytes((long)samples.Average(s => s.BytesTotalPerSecond)),
                PacketsReceivedPerSecond = (long)samples.Average(s => s.PacketsReceivedPerSecond),
                PacketsSentPerSecond = (long)samples.Average(s => s.PacketsSentPerSecond),
                PacketsTotalPerSecond = (long)samples.Average(s => s.PacketsTotalPerSecond)
            };
        }

        /// <summary>
        /// Convert byte to kilobytes
        /// </summary>
        private float? BytesToKilobytes(long numberOfBytes)
        {
            return (float)Math.Round(((float)numberOfBytes / 1024), 2);
        }

        /// <summary>
        /// Compute the SensorSnapshot
        /// </summary>
        protected override SensorSnapshot ComputeSensorSnapshot()
        {
            //create sensor snapshot
            SensorSnapshot snapshot = new SensorSnapshot()
            {
                ResultCode = _state.LastSensorResultCode,
                ErrorCode = _state.LastSensorErrorCode,
                ErrorMessage = _state.LastSensorErrorMessage,

                KBytesTotalPerSecond = null,
                KBytesReceivedPerSecond = null,
                KBytesSentPerSecond = null,

                PacketsTotalPerSecond = null,
                PacketsReceivedPerSecond = null,
                PacketsSentPerSecond = null,

                IPAddressResolved = _state.LastIPAddressResolved,
                TotalBytesReceived = _state.LastTotalBytesReceived,
                TotalBytesSent = _state.LastTotalBytesSent,
                TotalPacketsReceived = _state.LastTotalPacketsReceived,
                TotalPacketsSent = _state.LastTotalPacketsSent
            };

            //based on last measurement, fill in other values in sensor snapshot
            if (_state.Samples != null && _state.Samples.Count > 0)
            {
                Sample lastMeasurement = _state.Samples.Last();

                snapshot.KBytesReceivedPerSecond = BytesToKilobytes(lastMeasurement.BytesReceivedPerSecond);
                snapshot.KBytesSentPerSecond = BytesToKilobytes(lastMeasurement.BytesSentPerSecond);
                snapshot.KBytesTotalPerSecond = BytesToKilobytes(lastMeasurement.BytesTotalPerSecond);

                snapshot.PacketsReceivedPerSecond = lastMeasurement.PacketsReceivedPerSecond;
                snapshot.PacketsSentPerSecond = lastMeasurement.PacketsSentPerSecond;
                snapshot.PacketsTotalPerSecond = lastMeasurement.PacketsTotalPerSecond;
            }

            return snapshot;
        }

        /// <summary>
        /// Set new sensor status within sensor state, (LastSensorStatus, LastSensorResultCode, LastSensorErrorCode, LastSensorErrorMessage)
        /// </summary>
        protected override void SetStatus(string status, short result, int errorCode, string errorMessage)
        {
            _state.LastSensorStatus = status;
            _state.LastSensorResultCode = result;
            _state.LastSensorErrorCode = errorCode;
            _state.LastSensorErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Sensor data for Linux Network sensor
    /// </summary>
    [Guid("9B88E7D4-489B-4481-9F1C-A0E25465AADD")]
    [DataContract]
    public class LinuxNetworkSensorDefinition : LinuxDefinitionBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LinuxNetworkSensorDefinition()
            : base()
        {
            Timeout = 30;
            WarningLevel = null;
            ErrorLevel = null;
            IgnoreDataNotAvailable = false;
        }

        /// <summary>
        /// Examples for the sensor
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                var examples = new Dictionary<string, Tuple<string, string, object>>();

                examples.Add("Example 1 / 10.180.1.30",
                    new Tuple<string, string, object>(
                        "10.180.1.30",
                        "Linux",
                        new LinuxNetworkSensorDefinition() { Timeout = 30, WarningLevel = 100, ErrorLevel = 500, IgnoreDataNotAvailable = false }
                        )
                );

                examples.Add("Firewall Kantoor / 10.180.1.1",
                    new Tuple<string, string, object>(
                        "10.180.1.1",
                        "Linux",
                        new LinuxNetworkSensorDefinition() { Timeout = 30, WarningLevel = 1000, ErrorLevel = 5000, IgnoreDataNotAvailable = false }
                        )
                );

                examples.Add("RaspberryPI / 10.180.1.227",
                    new Tuple<string, string, object>(
                        "10.180.1.227",
                        "Linux",
                        new LinuxNetworkSensorDefinition() { Timeout = 30, WarningLevel = 1000, ErrorLevel = 5000, IgnoreDataNotAvailable = false }
                        )
                );

                return examples;
            }
        }

        /// <summary>
        /// Level that indicates what a normal value is for this sensor
        /// </summary>
        [DataMember(Name = "WL1")]
        public long? WarningLevel { get; set; }

        /// <summary>
        /// Level that indicates if there is a problem for this sensor
        /// </summary>
        [DataMember(Name = "EL1")]
        public long? ErrorLevel { get; set; }

        /// <summary>
        /// Timeout within SensorBrowser
        /// </summary>
        [DataMember(Name = "T")]
        [System.ComponentModel.DataAnnotations.Range(0, 60)]
        public sealed override int Timeout { get; set; }

        /// <summary>
        /// Ignore data not available
        /// </summary>
        [DataMember(Name = "INA")]
        public sealed override bool IgnoreDataNotAvailable { get; set; }

        /// <summary>
        /// Network interface which will be monitored
        /// </summary>
        [DataMember(Name = "NI")]
        [Location(Ordinal = 1, Tab = "LinuxNetworkTab", Section = "LinuxNetworkInterfaceSection")]
        [System.ComponentModel.DataAnnotations.DataType("LinuxNetworkInterface")]
        public string NetworkInterface { get; set; } = "eth0";
    }
}
