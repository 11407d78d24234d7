namespace Garbedor.Infra.SensorHelper
{
    /// <summary>
    /// The status a server class computes for a sensor (Constants.SERVER_RESULT_*).
    /// </summary>
    public enum SensorStatusEnum : short
    {
        /// <summary>
        /// Values equal the SERVER_RESULT_* codes, so CalculateStatus results cast directly.
        /// </summary>
        Ok = Constants.SERVER_RESULT_OK,
        Warning = Constants.SERVER_RESULT_WARNING,
        Error = Constants.SERVER_RESULT_ERROR,
        Unknown = Constants.SERVER_RESULT_UNKNOWN
    }
}
