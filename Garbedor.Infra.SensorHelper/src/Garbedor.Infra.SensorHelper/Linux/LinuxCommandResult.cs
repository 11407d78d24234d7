/*
 * Outcome of one Linux command run. Callers may set Success and the resolved address, while the
 * codes, message, output and elapsed milliseconds can be set only inside this assembly.
 */
namespace Garbedor.Infra.SensorHelper.Linux
{
    public class LinuxCommandResult
    {
        public bool Success { get; set; }
        public LinuxCommandResultCode ResultCode { get; internal set; }
        public string IPAddressResolved { get; set; }
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public string CommandResult { get; internal set; }
        public int ExecutionTime { get; internal set; }
    }
}
