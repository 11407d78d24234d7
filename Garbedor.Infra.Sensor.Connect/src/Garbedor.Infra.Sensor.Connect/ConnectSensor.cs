/*
 * Checks whether a host accepts a TCP connection or answers a UDP datagram on a configured port,
 * and times the attempt. MakeSample resolves the address and runs the TCP or UDP test up to
 * MaxRetries + 1 times, stopping at the first success. It then applies the optional retry and
 * connection-time thresholds to turn the last attempt into a status, a result code and an error
 * code. Each call adds a Sample and overwrites the latest values in the state. The snapshot and
 * the period results are computed from that state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Connect
{
    /// <summary>
    /// The sensor type is registered as "Connect". The base class is typed with this file's
    /// definition, result, an int storage-period value (the averaged connection time), state and
    /// Sample.
    /// </summary>
    [AgentSensorType("Connect", "4441E745-36F1-4E48-9BEE-C5CD6E96FED5", (short)2)]
    [Dependencies("System.ComponentModel.Annotations:4.2.1.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
    [OperatingSystem("Windows,Linux")]
    public class ConnectSensor : SensorBase<ConnectSensorDefinition, SensorResult, int, SensorState, Sample>
    {
        /// <summary>
        /// TcpConnected sets this flag on the thread that completes BeginConnect, and
        /// RunTcpConnectionTest polls it on the calling thread. Volatile makes each poll read the
        /// latest write. It is cleared before each TCP attempt.
        /// </summary>
        private volatile bool _isTcpConnected = false;
        /// <summary>
        /// Both connection tests use this stopwatch, resetting and starting it at the start of each
        /// attempt. For TCP it is stopped in the callback, so the measured time is the real
        /// completion time and is not rounded to the 100 ms polling step.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// The sensor uses no credentials, and ExpectedNumberOfCredentialSets reports this same
        /// zero to the base class.
        /// </summary>
        internal static int NumberOfCredentialSets { get { return 0; } }

        protected override int ExpectedNumberOfCredentialSets
        {
            get { return NumberOfCredentialSets; }
        }

        /// <summary>
        /// Outcome of one attempt. MakeSample maps ConnectionOK to OK and Timeout to WARNING 10004.
        /// Any other value becomes ERROR 10001, with its numeric value (1 for CouldNotConnect)
        /// copied into errorCode.
        /// </summary>
        private enum ConnectResult
        {
            ConnectionOK = 0,
            CouldNotConnect = 1,
            Timeout = 2
        }

        /// <summary>
        /// Runs one measurement and returns the status text ("OK", "WARNING" or "ERROR") together
        /// with a snapshot of the updated state. The timestamp is taken before resolution and
        /// connecting, so it marks the start of the measurement.
        /// </summary>
        public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
        {
            NullableDateTime timestamp = NullableDateTime.UtcNow(localTimeOffset);
            // Starts at -1 and rises once per attempt, so it ends as the number of retries used.
            // Success on the first try gives 0, and the value stays -1 when the address could not
            // be resolved.
            int retryCount = -1;
            Int16 resultCode = 0;
            int errorCode = 0;
            int connectionTimeInMs = 0;
            string errorMessage = string.Empty;

            // convert _deviceAddress to IPAddress object
            IPAddress ipAddress;
            ResultCode sensorResultCode;
            DetermineIpAddress(_deviceAddress, out ipAddress, out sensorResultCode);

            // Resolution failed, so no attempt runs. The ResultCode from DetermineIpAddress
            // becomes the result code, and the sample still records a connection time of 0.
            if (ipAddress == null)
            {
                status = "ERROR";
                connectionTimeInMs = 0;
                resultCode = (Int16)(sensorResultCode);
                errorCode = 0;
                errorMessage = string.Empty;
            }
            else
            {
                ConnectResult connectResult = ConnectResult.ConnectionOK;
                // The do-while makes at least one attempt. With MaxRetries 3 there are at most 4
                // attempts, and the loop ends at the first attempt whose status is OK.
                int remainingRetries = _definition.MaxRetries;

                do
                {
                    int attemptTimeInMs;
                    string attemptErrorMessage;

                    //
                    // TCP CONNECT
                    //
                    if (_definition.ConnectType == (int)ConnectSensorDefinition.ConnectTypeEnum.Tcp)
                    {
                        connectResult = RunTcpConnectionTest(ipAddress, _definition.Port, _definition.Timeout, out attemptTimeInMs, out attemptErrorMessage);
                    }
                    else
                    {
                        //
                        // UDP CONNECT
                        //
                        connectResult = RunUdpConnectionTest(ipAddress, _definition.Port, _definition.Timeout, out attemptTimeInMs, out attemptErrorMessage);
                    }

                    // Only the last attempt's time and message survive the loop, because each
                    // attempt overwrites the previous values.
                    connectionTimeInMs = attemptTimeInMs;
                    errorMessage = attemptErrorMessage;

                    // Every branch assigns status, so the out parameter is definitely assigned
                    // once the loop has run.
                    switch (connectResult)
                    {
                        case ConnectResult.ConnectionOK:
                            status = "OK";
                            resultCode = 0;
                            errorCode = 0;
                            break;
                        case ConnectResult.Timeout:
                            status = "WARNING";
                            resultCode = 10004;
                            errorCode = 0;
                            break;
                        default:
                            status = "ERROR";
                            resultCode = 10001;
                            errorCode = (int)connectResult;
                            break;
                    }

                    retryCount++;
                }
                while (remainingRetries-- > 0 && status != "OK");

                #region Post connection checks

                // Thresholds apply only to a successful connection and run in a fixed order, with
                // each later match overwriting an earlier one. Connection time beats retries
                // within a severity, and errors beat warnings. A null or non-positive level
                // disables its check. Example: RetryWarningLevel 2 and ConnectionTimeErrorLevel
                // 1000, with success on the third attempt after 1500 ms, give retryCount 2; the
                // result is first WARNING 10010 and then ERROR 10013.
                if (status == "OK")
                {
                    //
                    // RetryWarningLevel condition checks
                    //
                    if (_definition.RetryWarningLevel != null
                        && retryCount >= _definition.RetryWarningLevel.Value
                        && _definition.RetryWarningLevel.Value > 0)
                    {
                        status = "WARNING";
                        resultCode = 10010;
                        errorCode = 0;
                        errorMessage = string.Empty;
                    }

                    //
                    // ConnectionTimeWarningLevel condition checks
                    //
                    if (_definition.ConnectionTimeWarningLevel != null
                        && connectionTimeInMs >= _definition.ConnectionTimeWarningLevel.Value
                        && _definition.ConnectionTimeWarningLevel.Value > 0)
                    {
                        status = "WARNING";
                        resultCode = 10011;
                        errorCode = 0;
                        errorMessage = string.Empty;
                    }

                    //
                    // RetryErrorLevel condition checks
                    //
                    if (_definition.RetryErrorLevel != null
                        && retryCount >= _definition.RetryErrorLevel.Value
                        && _definition.RetryErrorLevel.Value > 0)
                    {
                        status = "ERROR";
                        resultCode = 10012;
                        errorCode = 0;
                        errorMessage = string.Empty;
                    }

                    //
                    // ConnectionTimeErrorLevel condition checks
                    //
                    if (_definition.ConnectionTimeErrorLevel != null
                        && connectionTimeInMs >= _definition.ConnectionTimeErrorLevel.Value
                        && _definition.ConnectionTimeErrorLevel.Value > 0)
                    {
                        status = "ERROR";
                        resultCode = 10013;
                        errorCode = 0;
                        errorMessage = string.Empty;
                    }
                }
                #endregion
            }
            // A sample is added for every measurement, failures included. Failed TCP attempts
            // (time 0) and failed UDP attempts (elapsed time) therefore count in the averages
            // computed later.
            AddSample(new Sample()
            {
                ConnectionTime = connectionTimeInMs,
            });

            // Update the State
            _state.LastTimestamp = timestamp;
            // The state keeps only the latest values, and CalculateDevicePeriodResult and
            // ComputeSensorSnapshot read them from here.
            _state.LastRetryCount = retryCount;
            _state.LastResultCode = resultCode;
            _state.LastErrorCode = errorCode;
            _state.LastConnectionTime = connectionTimeInMs;
            _state.LastErrorMessage = errorMessage;

            snapshot = ComputeSensorSnapshot(_state);
        }

        /// <summary>
        /// Tries to parse a literal IPv4 or IPv6 address first and falls back to DnsLookup only
        /// when parsing fails. A null, empty or whitespace address yields InvalidIpAddressError
        /// with a null address. A failed lookup yields HostnameLookupError.
        /// </summary>
        private void DetermineIpAddress(string _deviceAddress, out IPAddress ipAddress, out ResultCode sensorResultCode)
        {
            if (string.IsNullOrWhiteSpace(_deviceAddress))
            {
                ipAddress = null;
                sensorResultCode = ResultCode.InvalidIpAddressError;
                return;
            }

            if (!IPAddress.TryParse(_deviceAddress, out ipAddress))
            {
                int resultCode;
                int? nativeErrorCode;
                if (!DnsLookup.TryLookupHostname(_deviceAddress, out ipAddress, out resultCode, out nativeErrorCode))
                {
                    sensorResultCode = ResultCode.HostnameLookupError;
                    return;
                }
            }

            // Reached after a successful parse or lookup. A lookup that reports success but leaves
            // no address still counts as invalid.
            if (ipAddress == null)
            {
                sensorResultCode = ResultCode.InvalidIpAddressError;
            }
            else
            {
                sensorResultCode = ResultCode.OK;
            }

        }

        /// <summary>
        /// Starts an asynchronous connect and polls every 100 ms until the callback fires or the
        /// timeout budget runs out. The wait is rounded up to a multiple of 100 ms, so a 250 ms
        /// timeout allows three sleeps. With a timeout of 0 it returns Timeout without waiting.
        /// connectiontime is set only when the socket ends up connected; otherwise it stays 0.
        /// </summary>
        private ConnectResult RunTcpConnectionTest(IPAddress ipAddress, int port, int timeout, out int connectiontime, out string errormessage)
        {
            connectiontime = 0;
            errormessage = string.Empty;

            ConnectResult connectresult = ConnectResult.ConnectionOK;

            using (var tcpClient = new TcpClient(ipAddress.AddressFamily))
            {
                //
                // start connection attempt
                //
                try
                {
                    _isTcpConnected = false;
                    _stopwatch.Reset();
                    _stopwatch.Start();
                    // The callback fires when the attempt completes, whether it succeeded or was
                    // refused, so a refused connection also ends the polling early.
                    IAsyncResult iar = tcpClient.BeginConnect(ipAddress, port, TcpConnected, tcpClient);
                    while (timeout > 0)
                    {
                        Thread.Sleep(100);
                        timeout -= 100;

                        if (_isTcpConnected)
                            break;
                    }

                    if (_isTcpConnected == false)
                    {
                        // The pending connect is not ended on this path; the using block still
                        // disposes the client.
                        return ConnectResult.Timeout;
                    }

                    // EndConnect throws a SocketException for a failed attempt. The catch turns
                    // that into CouldNotConnect and puts the socket error code in the message.
                    tcpClient.EndConnect(iar);
                }
                catch (SocketException exception)
                {
                    errormessage = string.Format("SocketException errorcode: {0}", exception.ErrorCode.ToString());
                    connectresult = ConnectResult.CouldNotConnect;
                }

                // The final result comes from the socket's Connected state and overrides whatever
                // the catch set.
                if (tcpClient.Connected)
                {
                    connectiontime = (int)_stopwatch.ElapsedMilliseconds;
                    tcpClient.Close();
                    connectresult = ConnectResult.ConnectionOK;
                }
                else
                {
                    connectresult = ConnectResult.CouldNotConnect;
                }

                return connectresult;
            }
        }

        /// <summary>
        /// Completion callback for BeginConnect. It stops the timer before raising the flag, so the
        /// elapsed time read after the poller sees the flag is the completion time.
        /// </summary>
        private void TcpConnected(IAsyncResult iar)
        {
            _stopwatch.Stop();
            _isTcpConnected = true;
        }

        /// <summary>
        /// Sends a short datagram through the connected socket and waits for any reply. A reply
        /// counts as reachable, and so does an ICMP port-unreachable answer, which surfaces as
        /// ConnectionReset or ConnectionRefused. A receive timeout or any other socket error gives
        /// CouldNotConnect, so UDP failures are reported as ERROR 10001 and never as the TCP
        /// Timeout warning. The elapsed time is reported in every case.
        /// </summary>
        private ConnectResult RunUdpConnectionTest(IPAddress ipAddress, int port, int timeout, out int connectiontime, out string errormessage)
        {
            connectiontime = 0;
            errormessage = string.Empty;

            ConnectResult connectresult = ConnectResult.ConnectionOK;

            //
            // UDP CONNECT
            //
            bool _udpConnectSuccessfull = false;

            using (Socket udpSocket = new Socket(ipAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                try
                {
                    _stopwatch.Reset();
                    _stopwatch.Start();
                    EndPoint remoteEndPoint = new IPEndPoint(ipAddress, port);
                    udpSocket.Connect(remoteEndPoint); // a connected socket gets the "port unreachable" answer on Linux too
                    byte[] toSend = System.Text.Encoding.UTF8.GetBytes("CONNECT");
                    udpSocket.SendTo(toSend, toSend.Length, SocketFlags.None, remoteEndPoint);

                    // Socket.ReceiveTimeout treats 0 as no limit, so a configured Timeout of 0
                    // makes ReceiveFrom wait until something arrives.
                    udpSocket.ReceiveTimeout = timeout;
                    // A wildcard endpoint matching the target's address family, which ReceiveFrom
                    // fills with the actual sender. The reply content is never inspected.
                    EndPoint recvEndPoint = new IPEndPoint(ipAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    byte[] recvBuffer = new byte[2048];
                    udpSocket.ReceiveFrom(recvBuffer, ref recvEndPoint);
                    _udpConnectSuccessfull = true;
                }
                catch (SocketException ex)
                {
                    switch (ex.SocketErrorCode)
                    {
                        case SocketError.ConnectionReset: //10054 means “Connection reset by peer”, meaning the port is closed. 
                        case SocketError.ConnectionRefused: // the same answer as Linux reports it
                            _udpConnectSuccessfull = true;
                            break;
                        // A timeout leaves errormessage empty, unlike the other socket errors
                        // below.
                        case SocketError.TimedOut: // timeout
                            _udpConnectSuccessfull = false;
                            break;
                        default:
                            _udpConnectSuccessfull = false;
                            errormessage = string.Format("SocketException errorcode: {0}", ex.ErrorCode.ToString());
                            break;
                    }
                }

                connectiontime = (int)_stopwatch.ElapsedMilliseconds;

                if (_udpConnectSuccessfull == true)
                {
                    connectresult = ConnectResult.ConnectionOK;
                }
                else
                {
                    connectresult = ConnectResult.CouldNotConnect;
                }

                return connectresult;
            }
        }

        /// <summary>
        /// For the period between snapshots, return the amount that should be stored in the history database as the average reached during that period.
        /// </summary>
        protected override int CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            // Average of all sample connection times, truncated toward zero: 10 and 11 give 10.
            // Enumerable.Average throws on an empty sequence, so this needs at least one sample in
            // the period.
            return (int)(from s in samples select s.ConnectionTime).Average();
        }

        /// <summary>
        /// For the period between timeslot analyses, calculate the actual result to store.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            SensorResult result = new SensorResult()
            {
                ResultCode = state.LastResultCode,
                ErrorCode = state.LastErrorCode,
                ErrorMessage = state.LastErrorMessage,
                LastValue = state.LastConnectionTime,
                LastTime = state.LastTimestamp,
                RetryCount = state.LastRetryCount
            };

            // When samples are null or empty, min, max and average stay null. Calling Min, Max or
            // Average on an empty sequence would throw.
            if (state.Samples == null || state.Samples.Count == 0)
            {
                result.Min = null;
                result.Max = null;
                result.Avg = null;
            }
            else
            {
                result.Min = ((from s in state.Samples select s.ConnectionTime)).Min();
                result.Max = ((from s in state.Samples select s.ConnectionTime)).Max();
                // The average is truncated in the same way as the storage-period value.
                result.Avg = (int)(from s in state.Samples select s.ConnectionTime).Average();
            }

            return result;
        }

        /// <summary>
        /// For users of sensor data, a snapshot of the current operational state of the sensor.
        /// </summary>
        private static SensorSnapshot ComputeSensorSnapshot(SensorState state)
        {
            // Carries the same latest values as the device-period result, but without the
            // timestamp or the min, max and average.
            return new SensorSnapshot()
            {
                ResultCode = state.LastResultCode,
                ErrorCode = state.LastErrorCode,
                ErrorMessage = state.LastErrorMessage,
                LastValue = state.LastConnectionTime,
                RetryCount = state.LastRetryCount,
            };
        }
    }
}
