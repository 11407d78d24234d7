/*
 * Exposes the four device-log-type codes from Constants under the names the sensors use, plus
 * aliases that resolve to the same four codes.
 */
using System;

namespace Garbedor.Infra.SensorHelper
{
    /// <summary>
    /// The device-log-type code of a log record (Constants.DEVICE_LOG_TYPE_*), under the names the sensors use.
    /// </summary>
    public static class DeviceLogType
    {
        public const Int16 OK = Constants.DEVICE_LOG_TYPE_OK;
        public const Int16 Warning = Constants.DEVICE_LOG_TYPE_WARNING;
        public const Int16 Error = Constants.DEVICE_LOG_TYPE_ERROR;
        public const Int16 Unknown = Constants.DEVICE_LOG_TYPE_NONE;

        /// <summary>
        /// Aliases only. Ok, Information, Detail, Success and LogOK equal OK. LogW is Warning, LogE
        /// and UnhandledError are Error, and UnknownError is Unknown.
        /// </summary>
        public const Int16 Ok = OK;
        public const Int16 Information = OK;
        public const Int16 Detail = OK;
        public const Int16 Success = OK;
        public const Int16 LogOK = OK;
        public const Int16 LogW = Warning;
        public const Int16 LogE = Error;
        public const Int16 UnhandledError = Error;
        public const Int16 UnknownError = Unknown;
    }
}
