/*
 * Pairs a measured value with its WMI type, so that threshold checks can tell numeric values from
 * other values.
 */
using System.Management;

namespace Garbedor.Infra.Sensor.WMI
{
    public class WMIMeasuredData
    {
        public object Value { get; set; }
        public CimType Type { get; set; }

        public WMIMeasuredData(CimType type, object value)
        {
            Type = type;
            Value = value;
        }
    }
}
