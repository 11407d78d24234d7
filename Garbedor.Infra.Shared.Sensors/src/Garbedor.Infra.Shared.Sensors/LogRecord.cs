/*
 * Serializable log entry with short data-member keys: a timestamp string, a log-type code taking
 * one of the four constants, a message, and result and detail codes.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public class LogRecord
    {
        // device-log-type codes of DeviceLogTypeId (Garbedor.Infra.SensorHelper.Constants.DEVICE_LOG_TYPE_*)
        public const short LOG_SUCCEEDED = 0;
        public const short LOG_WARNING = 1;
        public const short LOG_ERROR = 2;
        public const short LOG_UNKNOWN = 3;

        [DataMember(Name = "T")]
        public string TimestampString { get; set; }

        [DataMember(Name = "L")]
        public short DeviceLogTypeId { get; set; }

        private string _message;

        [DataMember(Name = "M")]
        public string Message
        {
            get
            {
                // A message wholly enclosed in double quotes reads back wrapped in parentheses,
                // e.g. "abc" with its quotes becomes ("abc"); the stored field is unchanged, but
                // because the data member is this property, serialization writes the wrapped form.
                if (_message != null && _message.StartsWith("\"") && _message.EndsWith("\""))
                {
                    return "(" + _message + ")";
                }
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        /// <summary>
        /// Write-only: formats the given time as yyyy-MM-ddTHH:mm:ssZ into TimestampString without
        /// converting it, so the literal Z is only accurate when a UTC value is passed.
        /// </summary>
        public DateTime TimestampUtc
        {
            set { TimestampString = value.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
        }

        [DataMember(Name = "R")]
        public short ResultCode { get; set; }

        [DataMember(Name = "D")]
        public short DetailCode { get; set; }
    }
}
