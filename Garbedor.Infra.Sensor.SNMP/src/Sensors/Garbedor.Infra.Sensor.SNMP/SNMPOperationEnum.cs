namespace Garbedor.Infra.Sensor.SNMP
{
    /// <summary>
    /// A field of this type left unset defaults to SingleValue, the value 0.
    /// </summary>
    public enum SNMPOperationEnum
    {
        /// <summary>
        /// Get a single value.
        /// </summary>
        SingleValue = 0,
        /// <summary>
        /// Performs a retrieval of data of table-typed values by returning a sum instead of a list of values.
        /// </summary>
        TableSum = 1,
    }
}
