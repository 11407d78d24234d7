/*
 * Holds one polling result: when it was taken, its status text and one string value per configured
 * field.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class Sample : SampleBase
    {
        /// <summary>
        /// Timestamp itself has no DataMember, so it is serialized only through this string, built
        /// with ToString and read back with NullableDateTime.Parse.
        /// </summary>
        [DataMember(Name = "T")]
        public string _Timestamp
        {
            get { return Timestamp.ToString(); }
            set { Timestamp = NullableDateTime.Parse(value); }
        }

        public NullableDateTime Timestamp
        {
            get;
            set;
        }

        //array of values, in same order as the fields in the definition
        [DataMember(Name = "V")]
        public List<string> Values
        {
            get;
            set;
        }

        [DataMember(Name = "S")]
        public string Status
        {
            get;
            set;
        }
    }
}
