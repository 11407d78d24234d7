/*
 * Shared status strings and numeric codes. Sensors report one of the four status strings, and the
 * server side maps each string to the Int16 code with the same suffix.
 */
using System;

namespace Garbedor.Infra.SensorHelper
{
    public static class Constants
    {
        public const string SENSOR_RESULT_OK = "OK";
        public const string SENSOR_RESULT_WARNING = "WARNING";
        public const string SENSOR_RESULT_ERROR = "ERROR";
        public const string SENSOR_RESULT_UNKNOWN = "UNKNOWN";

        /// <summary>
        /// CalculateStatus in SensorServerBase maps each status string above to the code with the
        /// matching suffix. Any other string, including null, becomes SERVER_RESULT_UNKNOWN (3).
        /// </summary>
        public const Int16 SERVER_RESULT_OK = 0;
        public const Int16 SERVER_RESULT_WARNING = 1;
        public const Int16 SERVER_RESULT_ERROR = 2;
        public const Int16 SERVER_RESULT_UNKNOWN = 3;

        /// <summary>
        /// Device log types share the values 0 to 2 with the server codes, but value 3 means NONE
        /// here rather than UNKNOWN.
        /// </summary>
        public const Int16 DEVICE_LOG_TYPE_OK = 0;
        public const Int16 DEVICE_LOG_TYPE_WARNING = 1;
        public const Int16 DEVICE_LOG_TYPE_ERROR = 2;
        public const Int16 DEVICE_LOG_TYPE_NONE = 3;

        //result code offsets
        public const Int16 RESULTCODE_OFFSET_SENSOR_CONNECT = 10000;
        /// <summary>
        /// Each offset lies at least 100 above the one before it. The largest, 13000, stays well
        /// inside Int16's maximum of 32767.
        /// </summary>
        public const Int16 RESULTCODE_OFFSET_SENSOR_PING = 10100;
        public const Int16 RESULTCODE_OFFSET_SENSOR_PERFORMANCE_COUNTER = 10300;
        public const Int16 RESULTCODE_OFFSET_SENSOR_SNMP = 10400;
        public const Int16 RESULTCODE_OFFSET_SENSOR_WMI = 10500;
        public const Int16 RESULTCODE_OFFSET_SENSOR_HTTP = 10600;
        public const Int16 RESULTCODE_OFFSET_SENSOR_XPATH = 10700;
        public const Int16 RESULTCODE_OFFSET_SENSOR_LINUX_DISKSPACE = 10800;
        public const Int16 RESULTCODE_OFFSET_SENSOR_LINUX_CPU = 10900;
        public const Int16 RESULTCODE_OFFSET_SENSOR_LINUX_MEMORY = 11000;
        public const Int16 RESULTCODE_OFFSET_SENSOR_LINUX_NETWORK = 11100;
        public const Int16 RESULTCODE_OFFSET_SENSOR_FILEWATCHER = 11500;
        public const Int16 RESULTCODE_OFFSET_SENSOR_AGENT_WATCHER = 12000;
        public const Int16 RESULTCODE_OFFSET_SENSOR_EXTERNAL_HTTP = 13000;

    }
}
