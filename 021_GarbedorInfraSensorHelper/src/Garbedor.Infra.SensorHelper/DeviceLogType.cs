namespace Garbedor.Infra.SensorHelper
{
    /// <summary>
    /// The device-log-type code of a log record (Constants.DEVICE_LOG_TYPE_*), under the names the sensors use.
    /// </summary>
    public enum DeviceLogType : short
    {
        OK = Constants.DEVICE_LOG_TYPE_OK,
        Warning = Constants.DEVICE_LOG_TYPE_WARNING,
        Error = Constants.DEVICE_LOG_TYPE_ERROR,
        Unknown = Constants.DEVICE_LOG_TYPE_NONE,
        Ok = OK,
        UnhandledError = Error
    }
}
