namespace Garbedor.Infra.Sensor.Connect
{
    using System.Runtime.Serialization;
    using Garbedor.Infra.SensorHelper;
    using Garbedor.Infra.Shared;

    /// <summary>
    /// Connect specific sensor result.
    /// </summary>
    [DataContract]
    public class SensorResult : SensorResultBase<int>
    {
        /// <summary>
        /// The maximum value of the samples taken.
        /// </summary>
        [DataMember(Name = "M")]
        public int? Max { get; set; }

        /// <summary>
        /// The minimum value of the samples taken.
        /// </summary>
        [DataMember(Name = "N")]
        public int? Min { get; set; }

        /// <summary>
        /// The average of the samples taken.
        /// </summary>
        [DataMember(Name = "A")]
        public int? Avg { get; set; }

        /// <summary>
        /// The last value of the samples taken.
        /// </summary>
        [DataMember(Name = "V")]
        public int? LastValue { get; set; }

        /// <summary>
        /// Serialized under short fixed names; renaming the property keeps the contract, changing
        /// Name does not.
        /// </summary>
        [DataMember(Name = "RC")]
        public int RetryCount { get; set; }

        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }

        /// <summary>
        /// String form of LastTime used for serialization; the setter parses the text back through
        /// NullableDateTime.Parse.
        /// </summary>
        [DataMember(Name = "LT")]
        public string _LastTime
        {
            get
            {
                return LastTime.ToString();
            }
            set
            {
                LastTime = NullableDateTime.Parse(value);
            }
        }

        /// <summary>
        /// Not a data member itself; it is carried only through _LastTime.
        /// </summary>
        public NullableDateTime LastTime
        {
            get;
            set;
        }
    }
}
