/*
 * Averages a sequence of sensor values: values without HasValue are dropped and the rest are
 * materialized once, an empty remainder yields a new null sensor value, values of more than one
 * type code throw InvalidOperationException, and otherwise the factory for the single remaining
 * type computes the average.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Shared
{
    public static class IENumerableSensorValueExtensions
    {
        public static SensorValue CreateAverage(this IEnumerable<SensorValue> sensorValues)
        {
            sensorValues = sensorValues.Where(v => v.HasValue).ToList();

            if (sensorValues.Count() == 0)
            {
                return SensorValueFactory.Null;
            }

            var types = sensorValues.GroupBy(sv => sv.Type).Select(g => g.Key).ToList();
            if (types.Count() != 1)
            {
                throw new InvalidOperationException("Average calculation is not possible, because SensorValues have multiple types.");
            }
            
            var type = types[0];
            return SensorValueFactory.FromType(type).GetAverage(sensorValues);
        }
    }
}
