/*
 * Holds one averaged string per field, in field order, from CalculateStoragePeriodResult.
 */
using System.Collections.Generic;

namespace Garbedor.Infra.Sensor.Sql
{
    public class StoragePeriodResult
    {
        public List<string> Values
        {
            get;
            set;
        }
    }
}
