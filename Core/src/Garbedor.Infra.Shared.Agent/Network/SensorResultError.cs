using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
	/// <summary>
	/// Represents a sensor error result.
	/// </summary>
	[DataContract]
	public class SensorResultError
	{
		/// <summary>
		/// Gets the result code.
		/// </summary>
        [DataMember(Name = "R")]
	    public short ResultCode { get; set; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
         [DataMember(Name = "E")]
        public int ErrorCode { get; set; }

	    /// <summary>
	    /// Gets the error message.
	    /// </summary>
        [DataMember(Name = "EM")]
        public string ErrorMessage { get; set; }
	}
}
