/*
 * Records one HTTP probe sample taken from a checkpoint, serialized under short keys: its status,
 * timing parts, byte count, result code, error details, and response headers and body. Timings and
 * byte count are kept as strings and are turned into numbers only when TotalTime is read. The
 * timestamp travels as a string through _TimestampUtc, while the typed TimestampUtc is left out of
 * the contract.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public class HeartbeatSensorExternalHttpSample
    {
        [DataMember(Name = "M")]
        public bool DataIsMissing { get; set; }

        [DataMember(Name = "S")]
        public string Status { get; set; }

        [DataMember(Name = "C")]
        public string ConnectionTime { get; set; }

        [DataMember(Name = "D")]
        public string DownloadTime { get; set; }

        [DataMember(Name = "R")]
        public string ResolveTime { get; set; }

        [DataMember(Name = "B")]
        public string TotalBytes { get; set; }

        /// <summary>
        /// The getter and setter route through NullableDateTime, so code reads and writes the typed
        /// value and the string exists only for serialization.
        /// </summary>
        [DataMember(Name = "T")]
        public string _TimestampUtc { get { return TimestampUtc.ToString(); } set { TimestampUtc = NullableDateTime.Parse(value); } }
        public NullableDateTime TimestampUtc { get; set; }

        [DataMember(Name = "Er")]
        public ErrorInfo Error { get; set; }

        [DataMember(Name = "CP")]
        public string CheckpointName { get; set; }

        [DataMember(Name = "CS")]
        public string CheckpointServerId { get; set; }

        [DataMember(Name = "Ch")]
        public bool StatusIsChanged { get; set; }

        [DataMember(Name = "RC")]
        public short ResultCode { get; set; }

        [Blob]
        [DataMember(Name = "RH")]
        public string ResponseHeaders { get; set; }

        [Blob]
        [DataMember(Name = "RB")]
        public string ResponseBody { get; set; }

        [DataMember(Name = "RHB")]
        public Guid? ResponseHeadersBlobId { get; set; }

        [DataMember(Name = "RBB")]
        public Guid? ResponseBodyBlobId { get; set; }

        [DataMember(Name = "SP")]
        public int StoragePeriodNumber { get; set; }

        [DataMember(Name = "UC")]
        public bool Unconfirmed { get; set; }

        /// <summary>
        /// Computed on every read and not serialized, since it carries no DataMember.
        /// </summary>
        public string TotalTime
        {
            get
            {
                if (DataIsMissing)
                    return string.Empty;

                // If any one of the three parts is missing, the result is an empty total rather
                // than a partial sum.
                if (string.IsNullOrEmpty(ResolveTime) || string.IsNullOrEmpty(ConnectionTime) || string.IsNullOrEmpty(DownloadTime))
                    return string.Empty;


                // If the parts parse to 5, 20 and 100, the total is 125 and the result is
                // FromValue(125) rendered as a string.
                var total = (int)SensorValueFactory.Integer.Parse(ResolveTime).GetValue() + 
                            (int)SensorValueFactory.Integer.Parse(ConnectionTime).GetValue() +
                            (int)SensorValueFactory.Integer.Parse(DownloadTime).GetValue();
                
                return (SensorValueFactory.Integer.FromValue(total)).ToString();
            }
        }

        [DataContract]
        public class ErrorInfo
        {
            [DataMember(Name = "C")]
            public  short Code { get; set; }

            [DataMember(Name = "M")]
            public string Message { get; set; }

            [DataMember(Name = "S")]
            public string Source { get; set; }

            [DataMember(Name = "T")]
            public string StackTrace { get; set; }
        }
    }
}
