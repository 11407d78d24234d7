/*
 * Outcome codes for LinuxCommand. OK is 0, and each failure stage gets its own value: address
 * checks, connecting, waiting for the lock, executing, and local runs.
 */
namespace Garbedor.Infra.SensorHelper.Linux
{
    public enum LinuxCommandResultCode
    {
        OK = 0,
        InvalidHost = 1,
        HostnameLookupError = 2,
        ConnectionError = 3,
        AuthenticationError = 4,
        ExecuteTimeout = 5,
        CreateClientError = 6,
        CommandWaitTimeout = 7,
        ExecuteException = 8,
        SshException = 9,
        LocalCommandException = 10
    }
}
