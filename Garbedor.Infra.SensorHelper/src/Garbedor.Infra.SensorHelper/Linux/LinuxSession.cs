/*
 * Handle that a LinuxCommand holds on a shared LinuxClient. Every member forwards to that client,
 * and Dispose deregisters the handle, so the connection closes when the last session goes.
 */
using System;
using System.Net;
using Renci.SshNet;

namespace Garbedor.Infra.SensorHelper.Linux
{
    public class LinuxSession : IDisposable
    {
        private readonly LinuxClient _linuxClient;

        internal LinuxSession(LinuxClient linuxClient)
        {
            _linuxClient = linuxClient;
        }

        public IPAddress GetIpAddress()
        {
            return _linuxClient.GetIpAddress();
        }

        internal bool TryAcquireExecuteLock(TimeSpan timeSpan)
        {
            return _linuxClient.TryAcquireExecuteLock(timeSpan);
        }

        internal void ReleaseExecuteLock()
        {
            _linuxClient.ReleaseExecuteLock();
        }

        /// <summary>
        /// Reading this property creates the SshClient if none exists yet, without connecting it.
        /// </summary>
        public bool ClientIsConnected => _linuxClient.GetSshClient().IsConnected;

        internal void ConnectClient()
        {
            // A fixed 10-second connection timeout is set before connecting, independent of the
            // command's own timeout.
            _linuxClient.GetSshClient().ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
            _linuxClient.Connect();
        }
        
        internal SshCommand CreateCommand(string cmd)
        {
            return _linuxClient.GetSshClient().CreateCommand(cmd);
        }

        public void Dispose()
        {
            _linuxClient.RemoveSession(this);
        }
    }
}
