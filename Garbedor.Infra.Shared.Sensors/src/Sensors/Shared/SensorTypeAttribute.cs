/*
 * Base for the sensor-type attributes. It holds a name, a type identifier, a heartbeat flag and a
 * measure location.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public abstract class SensorTypeAttribute : Attribute
    {
        private string _name;
        private string _sensorTypeGuid;
        private bool _isHeartbeatType;
        private short _measureLocation;

        public SensorTypeAttribute(string name, string sensorTypeGuid, bool isHeartbeatType, short measureLocation)
        {
            _name = name;
            _sensorTypeGuid = sensorTypeGuid;
            _isHeartbeatType = isHeartbeatType;
            _measureLocation = measureLocation;
        }

        /// <summary>
        /// The fields have no getters, so the values leave the object only through this text, for
        /// example name,id,False,0.
        /// </summary>
        public override string ToString()
        {
            return $"{_name},{_sensorTypeGuid},{_isHeartbeatType},{_measureLocation}";
        }
    }
}
