namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Common metric sensor units.
    /// </summary>
    public static class UnitName
    {
        /// <summary>
        /// Metrics unit: Milliseconds
        /// </summary>
        public const string MILLISECONDS = "ms";

        /// <summary>
        /// Metrics unit: Percentage
        /// </summary>
        public const string PERCENTAGE = "%";

        /// <summary>
        /// Metrics unit: Seconds
        /// </summary>
        public const string SECONDS = "s";

        /// <summary>
        /// Metrics unit: None/unitless/number of some item(s)
        /// </summary>
        public const string NONE = "";

        /// <summary>
        /// Metrics unit: Degrees Celsius
        /// </summary>
        public const string DEGREES_CELSIUS = "degC";

        /// <summary>
        /// Metrics unit: Degrees Fahrenheit
        /// </summary>
        public const string DEGREES_FAHRENHEIT = "degF";

        /// <summary>
        /// Metrics unit: Degrees Kelvin
        /// </summary>
        public const string DEGREES_KELVIN = "degK";

        /// <summary>
        /// Metrics unit: Bytes
        /// </summary>
        public const string BYTES = "Byte";

        /// <summary>
        /// Metrics unit: Kilobytes
        /// </summary>
        public const string KILOBYTES = "kByte";

        /// <summary>
        /// Metrics unit: Megabytes
        /// </summary>
        public const string MEGABYTES = "MByte";

        /// <summary>
        /// Metrics unit: Gigabytes
        /// </summary>
        public const string GIGABYTES = "GByte";

        /// <summary>
        /// Metrics unit: Terabytes
        /// </summary>
        public const string TERABYTES = "TByte";

        /// <summary>
        /// Metrics unit: Bits
        /// </summary>
        public const string BITS = "bit";

        /// <summary>
        /// Metrics unit: Kilobits
        /// </summary>
        public const string KILOBITS = "kbit";

        /// <summary>
        /// Metrics unit: Megabits
        /// </summary>
        public const string MEGABITS = "Mbit";

        /// <summary>
        /// Metrics unit: Gigabits
        /// </summary>
        public const string GIGABITS = "Gbit";

        /// <summary>
        /// Metrics unit: Packets
        /// </summary>
        public const string PACKETS = "Packets";
    }
}
