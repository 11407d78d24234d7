/*
 * Serialized base for a check snapshot. It carries the same result code, error code and message as
 * SensorResultBase, under the same short names.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.SensorHelper
{
    [DataContract]
    public abstract class SensorSnapshotBase
    {
        [DataMember(Name ="R")]
        public short ResultCode { get; set; }

        [DataMember(Name ="E")]
        public int ErrorCode { get; set; }

        [DataMember(Name ="EM")]
        public string ErrorMessage { get; set; }
    }
}
