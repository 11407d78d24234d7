namespace Garbedor.Infra.Sensor.Connect
{
    using System.Runtime.Serialization;
    using Garbedor.Infra.SensorHelper;
    using Garbedor.Infra.Shared;

    /// <summary>
    /// Connect specific sensor state.
    /// </summary>
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
        
        /// <summary>
        /// Serialized under the name LastTimestamp, while the typed property of that name is not
        /// serialized.
        /// </summary>
        [DataMember(Name = "LastTimestamp")]
        public string _LastTimestamp
        {
            get
            {
                return LastTimestamp.ToString();
            }
            set
            {
                LastTimestamp = NullableDateTime.Parse(value);
            }
        }

        /// <summary>
        /// Its value is stored and restored only through _LastTimestamp.
        /// </summary>
        public NullableDateTime LastTimestamp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last retry count.
        /// </summary>
        [DataMember]
        public int LastRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the last result code.
        /// </summary>
        [DataMember]
        public short LastResultCode { get; set; }

        /// <summary>
        /// Gets or sets the last error code.
        /// </summary>
        [DataMember]
        public int LastErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last error message.
        /// </summary>
        [DataMember]
        public string LastErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the last connection time.
        /// </summary>
        [DataMember]
        public int LastConnectionTime { get; set; }

        /// <summary>
        /// Re-initializes the tracked state.
        /// </summary>
        public override void Initialize()
        {
            // Base state is reset before the Connect-specific fields.
            base.Initialize();

            // Set to a created instance, not null, since the _LastTimestamp getter calls ToString
            // on it.
            LastTimestamp = NullableDateTime.Create();
            LastRetryCount = 0;
            LastResultCode = 0;
            LastErrorCode = 0;
            // Reset to an empty string rather than null.
            LastErrorMessage = string.Empty;
            LastConnectionTime = 0;
        }
    }
}
