/*
 * Holds one lazily created SSH connection to a host, built from the stored address and
 * credentials, and shares it among the LinuxSession objects it hands out. A boolean flag guarded
 * by _padLock serializes command execution across those sessions. The session list decides when
 * the connection is torn down. Every session removal also invokes the callback given at
 * construction, which LinuxSessionManager uses to drop its cached entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Renci.SshNet;

namespace Garbedor.Infra.SensorHelper.Linux
{
    internal class LinuxClient
    {
        private SshClient _sshClient;
        private readonly IPAddress _ipAddress;
        private readonly string _userName;
        private readonly string _password;
        private readonly object _padLock = new object();
        private readonly List<LinuxSession> _sessions = new List<LinuxSession>();
        private readonly Action<string> _removeClientAction;
        /// <summary>
        /// True while a command holds the execute lock. It is read and written only inside
        /// _padLock.
        /// </summary>
        private bool _isLockedForExecution;

        internal LinuxClient(IPAddress ipAddress, string username, string password, Action<string> removeClientAction)
        {
            _ipAddress = ipAddress;
            _userName = username;
            _password = password;
            _removeClientAction = removeClientAction;
        }

        /// <summary>
        /// Creates the SshClient on first use without connecting it. Callers must check IsConnected
        /// or call Connect themselves.
        /// </summary>
        internal SshClient GetSshClient()
        {
            InitializeSshClient();
            return _sshClient;
        }

        private void InitializeSshClient()
        {
            if (_sshClient == null)
            {
                _sshClient = new SshClient(_ipAddress.ToString(), _userName, _password);
            }
        }

        /// <summary>
        /// Polls every 100 ms until the flag is free or the deadline passes. With a zero or
        /// negative timeout the loop never runs and the method returns false at once. A successful
        /// call must be paired with ReleaseExecuteLock, or every later caller times out.
        /// </summary>
        internal bool TryAcquireExecuteLock(TimeSpan timeout)
        {
            var retryUntil = DateTime.UtcNow.Add(timeout);
            while (retryUntil > DateTime.UtcNow)
            {
                // Do not solve this with using/lock, because the rest of the sensor code assumes
                // that it can relock the object in the same thread multiple times!
                lock (_padLock)
                {
                    if (!_isLockedForExecution)
                    {
                        _isLockedForExecution = true;
                        return true;
                    }
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
            return false;
        }

        internal void ReleaseExecuteLock()
        {
            lock (_padLock)
            {
                _isLockedForExecution = false;
            }
        }

        internal LinuxSession CreateSession()
        {
            lock (_padLock)
            {
                var session = new LinuxSession(this);
                _sessions.Add(session);
                return session;
            }
        }

        /// <summary>
        /// The connection is disconnected and disposed only when this removal empties the session
        /// list. The removal callback runs outside the lock on every call, not only the last one.
        /// </summary>
        internal void RemoveSession(LinuxSession session)
        {
            lock(_padLock)
            {
                _sessions.Remove(session);
                if (!_sessions.Any() && _sshClient != null)
                {
                    if (_sshClient.IsConnected)
                    {
                        _sshClient.Disconnect();
                    }
                    _sshClient.Dispose();
                }
            }

            _removeClientAction.Invoke(_ipAddress.ToString());
        }

        internal IPAddress GetIpAddress()
        {
            return _ipAddress;
        }

        /// <summary>
        /// Connects the inner SshClient
        /// </summary>
        internal void Connect()
        {
            // On a failed connect the client is disposed and cleared, so the next GetSshClient or
            // Connect builds a fresh SshClient. The exception is then rethrown to the caller.
            InitializeSshClient();
            try
            {
                _sshClient.Connect();
            }
            catch (Exception)
            {
                _sshClient.Dispose();
                _sshClient = null;
                throw;
            }
        }
    }
}
