namespace Garbedor.Infra.Sensor.SNMP
{
    // The code numbers in the list below may be reused by other sensors too.
    //
    // Code numbers 1 - 10399 are reserved for use by the ServiceGuard platform.

    internal enum ResultCode
    {
        /// <summary>
        /// No error.
        /// </summary>
        OK = 0,

        /// <summary>
        /// The specified device IP address is invalid.
        /// </summary>
        InvalidIpAddressError = 10400 + 1,

        /// <summary>
        /// The specified device hostname cannot be resolved.
        /// </summary>
        HostnameLookupError = 10400 + 2,

        /// <summary>
        /// The specified SNMP OID has an invalid format.
        /// </summary>
        ObjectIDFormatError = 10400 + 3,

        /// <summary>
        /// No objects were specified.
        /// </summary>
        NoObjectsSpecified = 10400 + 4,

        /// <summary>
        /// Error while retrieving data for SNMP OID.
        /// </summary>
        GetObjectError = 10400 + 5,

        /// <summary>
        /// The requested SNMP OID could not be found.
        /// </summary>
        ObjectNotFound = 10400 + 6,

        /// <summary>
        /// The device did not give a value for the requested SNMP OID.
        /// This occurs for instance if the specified read-only OID instance is not serving a value at the moment.
        /// For example if you retrieve the RMON data table, and no device is yet sending RMON data.
        /// </summary>
        ObjectUnavailable = 10400 + 7,


        /// <summary>
        /// No response was received from the device within a specified timeout.
        /// </summary>
        TimeoutError = 10400 + 10,

        /// <summary>
        /// A SNMP error has occurred.
        /// </summary>
        SNMPError = 10400 + 11,

        /// <summary>
        /// The error was ignored as specified in the request.
        /// </summary>
        ErrorIgnored = 10400 + 12,


        /// <summary>
        /// The current sensor value is too low for the specified error threshold to be valid.
        /// </summary>
        ValueTooLowError = 10400 + 20,

        /// <summary>
        /// The current sensor value is too high for the specified error threshold to be valid.
        /// </summary>
        ValueTooHighError = 10400 + 21,

        /// <summary>
        /// The current sensor value is too low for the specified warning threshold to be valid.
        /// </summary>
        ValueTooLowWarning = 10400 + 22,

        /// <summary>
        /// The current sensor value is too high for the specified warning threshold to be valid.
        /// </summary>
        ValueTooHighWarning = 10400 + 23,

        /// <summary>
        /// The current sensor value falls in the error range for the specified enumerated sensor value.
        /// </summary>
        EnumValueError = 10400 + 24,

        /// <summary>
        /// The current sensor value falls in the warning range for the specified enumerated sensor value.
        /// </summary>
        EnumValueWarning = 10400 + 25,

        /// <summary>
        /// Like every code here, it is 10400 plus an offset, which keeps it above the range 1 -
        /// 10399 reserved for the platform: 10400 + 26 = 10426. Offsets are grouped by tens: 1 - 7
        /// for lookup and object errors, 10 - 12 for request errors, and 20 on for threshold
        /// results. Other sensors may reuse these numbers, so a new code should take a free offset
        /// rather than move an existing one.
        /// </summary>
        NoIntEnum = 10400 + 26,
    }
}
