/*
 * Describes one column read from the query's row: the column name to look up and the value type
 * used to convert and average it.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class DataField
    {
        [DataMember(Name = "N")]
        public string Name
        {
            get;
            set;
        }

        [DataMember(Name = "T")]
        public DataFeedDefType Type
        {
            get;
            set;
        }
    }
}
