/*
 * Attribute that names another property as a string and holds a scale factor, which is 1.0 unless
 * given.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class SensorValueLimitedBy : Attribute
    {
        public string OtherProperty { get; }
        public double Scale { get; }

        public SensorValueLimitedBy(string otherProperty, double scale = 1.0)
        {
            OtherProperty = otherProperty;
            Scale = scale;
        }
    }
}
