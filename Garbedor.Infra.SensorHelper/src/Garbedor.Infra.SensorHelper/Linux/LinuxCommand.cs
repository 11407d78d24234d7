/*
 * Runs one shell command for a Linux sensor. It runs locally through /bin/sh when on Unix or macOS
 * against an empty or loopback host, and over SSH through a LinuxSession otherwise. ExecuteCommand
 * resolves the address first, then keeps one session across calls while the address stays the
 * same. The SSH path serializes commands on the shared client with its execute lock, connects on
 * demand, and turns failures into LinuxCommandResult codes instead of throwing. The local path
 * captures stdout asynchronously under the same timeout. Dispose releases the held session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet.Common;

namespace Garbedor.Infra.SensorHelper.Linux
{
    public class LinuxCommand : IDisposable
    {
        /// <summary>
        /// Kept between calls so that repeated commands to one address reuse a session and its SSH
        /// connection.
        /// </summary>
        private LinuxSession _linuxSession;

        /// <summary>
        /// Seconds. The same value is used for the lock wait, the SSH command timeout and each wait
        /// in the local run.
        /// </summary>
        public int Timeout { get; set; }

        public LinuxCommand(int timeout)
        {
            this.Timeout = timeout;
        }
        
        public LinuxCommandResult ExecuteCommand(string commandString, string deviceAddress, string username, string password)
        {
            var remote = ApplyRemoteExecution(deviceAddress, out IPAddress ipAddress, out int dnsErrorCode);
            // A nonzero DNS error stops here with HostnameLookupError, the lookup's error code,
            // and the address as given as the message.
            if (dnsErrorCode != 0)
                return new LinuxCommandResult { Success = false, ResultCode = LinuxCommandResultCode.HostnameLookupError, ErrorCode = dnsErrorCode, ErrorMessage =  deviceAddress};
            if (remote)
            {
                _linuxSession = GetOrCreateLinuxSession(username, password, ipAddress);
                return ExecuteSshCommand(_linuxSession, commandString);
            }
            else
            {
                return ExecuteLocalCommand(commandString);
            }
        }

        private LinuxSession GetOrCreateLinuxSession(string username, string password, IPAddress ipAddress)
        {
            // Reuse depends only on the address. A different address disposes the old session
            // first, which may close that host's connection if it was the last session on it.
            if (_linuxSession != null && !_linuxSession.GetIpAddress().Equals(ipAddress))
            {
                _linuxSession.Dispose();
                _linuxSession = null;
            }
            if (_linuxSession == null)
            {
                _linuxSession = LinuxSessionManager.CreateLinuxSession(ipAddress, username, password);
            }
            return _linuxSession;
        }

        private static bool ApplyRemoteExecution(string host, out IPAddress ipAddress, out int dnsErrorCode)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                if (string.IsNullOrWhiteSpace(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                {
                    ipAddress = null;
                    dnsErrorCode = 0;
                    return false;
                }
            }
            // A literal IP address skips DNS. Otherwise the hostname lookup supplies the address
            // or the error code.
            if (!IPAddress.TryParse(host, out ipAddress) && !DnsLookup.TryLookupHostname(host, out ipAddress, out dnsErrorCode, out int? _))
            {
                ipAddress = null;
                return true;
            }

            dnsErrorCode = 0;
            return true;
        }

        /// <summary>
        /// Execute a command over SSH
        /// </summary>
        /// <param name="cmd"></param>
        private LinuxCommandResult ExecuteSshCommand(LinuxSession session, string cmd)
        {
            // ResultCode starts as OK and is overwritten by the first failing step. Later steps
            // check it to decide whether to continue, and Success is set only at the very end.
            var result = new LinuxCommandResult
            {
                ResultCode = LinuxCommandResultCode.OK,
                Success = false,
                IPAddressResolved = session.GetIpAddress().ToString()
            };

            // This returns before the try block, so the finally never releases a lock that this
            // call does not hold.
            if (!session.TryAcquireExecuteLock(TimeSpan.FromSeconds(this.Timeout)))
            {
                result.ResultCode = LinuxCommandResultCode.CommandWaitTimeout;
                result.ErrorMessage = "Error waiting on other Linux client command.";
                return result;
            }

            try
            {
                // Connection failures are recorded in the result rather than thrown. Socket and
                // SSH connection errors map to ConnectionError, and rejected credentials map to
                // AuthenticationError.
                if (!session.ClientIsConnected)
                {
                    try
                    {
                        session.ConnectClient();
                    }
                    catch (SocketException ex)  // In case of socket connection error.
                    {
                        result.ResultCode = LinuxCommandResultCode.ConnectionError;
                        result.ErrorMessage = ex.Message;
                    }
                    catch (SshConnectionException ex)  // In case of socket connection error.
                    {
                        result.ResultCode = LinuxCommandResultCode.ConnectionError;
                        result.ErrorMessage = ex.Message;
                    }
                    catch (SshAuthenticationException ex)  // In case of authentication error.
                    {
                        result.ResultCode = LinuxCommandResultCode.AuthenticationError;
                        result.ErrorMessage = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        result.ResultCode = LinuxCommandResultCode.ConnectionError;
                        result.ErrorMessage = ex.Message;
                    }
                }

                // Execution happens only when the connection exists and no connect error was
                // recorded.
                if (session.ClientIsConnected && result.ResultCode == LinuxCommandResultCode.OK)
                {
                    var stopWatch = new Stopwatch();
                    stopWatch.Start();

                    using (var command = session.CreateCommand(cmd))
                    {
                        // The command gets the same number of seconds as the lock wait. For
                        // example, Timeout 10 allows up to 10 s of waiting for the lock plus 10 s
                        // of execution.
                        command.CommandTimeout = TimeSpan.FromSeconds(this.Timeout);
                        try
                        {
                            command.Execute();
                        }
                        catch (SshOperationTimeoutException ex)
                        {
                            result.ResultCode = LinuxCommandResultCode.ExecuteTimeout;
                            result.ErrorMessage = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            result.ResultCode = LinuxCommandResultCode.ExecuteException;
                            result.ErrorMessage = ex.Message;
                        }

                        stopWatch.Stop();

                        // ExecutionTime counts from before the command was created until it
                        // finished, in whole milliseconds.
                        if (result.ResultCode == LinuxCommandResultCode.OK)
                        {
                            result.Success = true;
                            result.CommandResult = command.Result;
                            result.ExecutionTime = (int)stopWatch.ElapsedMilliseconds;
                        }
                    }
                }
            }
            catch (ArgumentException ex)
            {
                // Argument errors are classified by parameter name. "host" gives InvalidHost,
                // "username" or "password" gives AuthenticationError with a fixed message, and
                // anything else gives SshException.
                if (string.Equals(ex.ParamName, "host", StringComparison.OrdinalIgnoreCase))
                {
                    result.ResultCode = LinuxCommandResultCode.InvalidHost;
                    result.ErrorMessage = ex.Message;
                }
                else if (string.Equals(ex.ParamName, "username", StringComparison.OrdinalIgnoreCase) || string.Equals(ex.ParamName, "password", StringComparison.OrdinalIgnoreCase))
                {
                    result.ResultCode = LinuxCommandResultCode.AuthenticationError;
                    result.ErrorMessage = "Invalid credentials";
                }
                else
                {
                    result.ResultCode = LinuxCommandResultCode.SshException;
                    result.ErrorMessage = ex.Message;
                }
            }
            catch (Exception ex)
            {   //Catch all exceptions.
                result.ResultCode = LinuxCommandResultCode.SshException;
                // The inner exception's message is preferred when one exists.
                if (ex.InnerException != null)
                {
                    result.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    result.ErrorMessage = ex.Message;
                }
            }
            finally
            {
                // Always releases the execute lock acquired above, including after exceptions, so
                // the next command on the shared client can proceed.
                session.ReleaseExecuteLock();
            }

            return result;
        }

        /// <summary>
        /// Runs the command through "/bin/sh -c". ArgumentList passes the whole command string as a
        /// single argument, so the shell receives it unsplit.
        /// </summary>
        public LinuxCommandResult ExecuteLocalCommand(string cmd)
        {
            var result = new LinuxCommandResult { ResultCode = LinuxCommandResultCode.OK, Success = false };

            try
            {

                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // Converts seconds to milliseconds, so Timeout 5 gives 5000. The exit wait and
                // both stream waits below each get the full amount, so a slow run can take up to
                // about 15 s before it counts as timed out.
                var timeout = this.Timeout * 1000;

                var error = string.Empty;
                var output = string.Empty;

                using (var outputWaitHandle = new AutoResetEvent(false))
                using (var errorWaitHandle = new AutoResetEvent(false))
                using (var p = new Process())
                {
                    p.StartInfo.FileName = "/bin/sh";
                    p.StartInfo.ArgumentList.Add("-c");
                    p.StartInfo.ArgumentList.Add(cmd);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;

                    output = string.Empty;
                    error = string.Empty;

                    // A null Data value marks the end of the stream and signals the matching
                    // handle. Every other line is appended with a newline.
                    var outputHandler = new DataReceivedEventHandler((sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            output = output + e.Data + Environment.NewLine;
                        }
                    });

                    var errorHandler = new DataReceivedEventHandler((sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            error = error + e.Data + Environment.NewLine;
                        }
                    });

                    p.OutputDataReceived += outputHandler;
                    p.ErrorDataReceived += errorHandler;

                    p.Start();

                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // Success requires that the process exits and that both output streams finish
                    // within the limits. Short-circuiting skips the stream waits if the exit wait
                    // already failed.
                    if (p.WaitForExit(timeout) && outputWaitHandle.WaitOne(timeout) && errorWaitHandle.WaitOne(timeout))
                    {
                        result.Success = true;
                        result.CommandResult = output;
                        result.ExecutionTime = (int)stopWatch.ElapsedMilliseconds;
                    }
                    else
                    {
                        result.Success = false;
                        result.ResultCode = LinuxCommandResultCode.ExecuteTimeout;
                        result.ErrorMessage = "Timeout of command: " + cmd;
                        try
                        {
                            if (!p.HasExited)
                            {
                                // Kill(true) ends the whole process tree. The
                                // InvalidOperationException is swallowed for the case where the
                                // process exits between the check and the kill.
                                p.Kill(true);
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }

                    // The local IPv4 address is reported on both the success and the timeout path.
                    result.IPAddressResolved = GetLocalIpAddress();

                    outputWaitHandle.Close();
                    errorWaitHandle.Close();

                    // Handlers are detached before Close so that no late event writes into the
                    // captured variables.
                    p.OutputDataReceived -= outputHandler;
                    p.ErrorDataReceived -= errorHandler;

                    p.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure while setting up or starting the process ends here as
                // LocalCommandException, for example when /bin/sh cannot be started.
                result.Success = false;
                result.ResultCode = LinuxCommandResultCode.LocalCommandException;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the first IPv4 address of this machine's host entry. It returns an empty string
        /// when no network is available, when no IPv4 address exists, or when the lookup throws.
        /// </summary>
        private string GetLocalIpAddress()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return string.Empty;
                }

                var host = Dns.GetHostEntry(Dns.GetHostName());
                var ipv4Address = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                return ipv4Address == null ? string.Empty : ipv4Address.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Disposing the session removes it from its client, which closes the shared connection if
        /// no other session remains.
        /// </summary>
        public void Dispose()
        {
            if(_linuxSession!=null)
            {
                _linuxSession.Dispose();
                _linuxSession = null;
            }
        }
        
    }
}
