/*
 * Describes one SNMP polling sensor as a serializable settings object: which object identifiers to
 * read, how to combine an optional second reading, how to type, format and scale the result, and
 * which thresholds raise warnings or errors. The class holds no polling logic of its own. Every
 * instance property carries a short DataContract member name for storage, and the DataAnnotations
 * and custom attributes drive validation and place fields on the settings and levels tabs. The
 * constructor fills defaults for instances created in code, and the static Examples property
 * builds a fresh set of ready-made definitions keyed by numbered labels.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.SNMP
{
    /// <summary>
    /// The fixed Guid gives this definition type a stable identity that does not change when the
    /// class is renamed or moved, so changing the value detaches it from anything that already
    /// refers to it by that identifier.
    /// </summary>
    [Guid("6ca8f32f-cb76-4e29-8ba4-049abcb66047")]
    [DataContract]
    public class SNMPSensorDefinition: DefinitionBase
    {
        /// <summary>
        /// Serialized under the short name "OID", so stored definitions bind by that name and not
        /// by the property name; changing Name breaks existing data. Required fails validation on
        /// null and, under the default Required behaviour, on an empty string, and the constructor
        /// leaves this null.
        /// </summary>
        [DataMember(Name = "OID")]
        [Required]
        [DataType("StringLengthLong")]
        public string ObjectId { get; set; }

        /// <summary>
        /// Paired with the hidden ObjectIdReplaceString below; the custom DataType string selects a
        /// specific editor and is not a standard DataAnnotations type.
        /// </summary>
        [DataMember(Name = "OIDR")]
        [DataType("ContentUpdateSnmp")]
        public string ObjectIdReplace { get; set; }

        /// <summary>
        /// HiddenField keeps this value in the serialized contract under "OIDRS" while keeping it
        /// off the visible form.
        /// </summary>
        [DataMember(Name = "OIDRS")]
        [HiddenField]
        public string ObjectIdReplaceString { get; set; }

        /// <summary>
        /// Selects how the first object identifier is read, for example a single value or a table
        /// sum; the constructor defaults it to SingleValue.
        /// </summary>
        [DataMember(Name = "SO")]
        public SNMPOperationEnum SNMPOperation { get; set; }

        /// <summary>
        /// Defaults to true in the constructor, and none of the Examples entries change it.
        /// </summary>
        [DataMember(Name = "UFR")]
        public bool UseFullRange { get; set; }

        /// <summary>
        /// Nullable, so an unset index stays distinct from index 0; Examples entries 5, 6, 10, 11
        /// and 12 leave it null while the toner entries use 0 to 3.
        /// </summary>
        [DataMember(Name = "IDX")]
        public int? Index { get; set; }

        /// <summary>
        /// Holds a full type name string such as "System.Int32", which is what Type.ToString
        /// returns in the Examples, rather than a Type object, so it survives serialization as
        /// plain text.
        /// </summary>
        [DataMember(Name = "T")]
        public string TypeName { get; set; }

        /// <summary>
        /// Optional second identifier; in the Examples only the Percentage entries fill the second
        /// set of fields, always with the same index as the first.
        /// </summary>
        [DataMember(Name = "OID2")]
        [DataType("StringLengthLong")]
        public string SecondObjectId { get; set; }

        /// <summary>
        /// Read mode for the second identifier, defaulting to SingleValue; entry 9 sets both this
        /// and SNMPOperation to TableSum so that the two readings are gathered the same way.
        /// </summary>
        [DataMember(Name = "SO2")]
        public SNMPOperationEnum SecondSNMPOperation { get; set; }

        /// <summary>
        /// Nullable like Index, so a definition with no second reading can leave it unset.
        /// </summary>
        [DataMember(Name = "IDX2")]
        public int? SecondIndex { get; set; }

        /// <summary>
        /// Same format as TypeName, applied to the second reading.
        /// </summary>
        [DataMember(Name = "T2")]
        public string SecondTypeName { get; set; }

        /// <summary>
        /// Range(1, 3) rejects 0, but the constructor never assigns this field, so a
        /// default-constructed definition fails validation until a version is set; every Examples
        /// entry sets 1 or 2.
        /// </summary>
        [DataMember(Name = "VER")]
        [Location(Ordinal = 1, Tab = "SettingsTab", Section = "SettingsSection")]
        [Range(1, 3)]
        public short SNMPVersion { get; set; }

        /// <summary>
        /// Shown second on the settings tab, after the version; every Examples entry uses the same
        /// community string.
        /// </summary>
        [Location(Ordinal = 2, Tab = "SettingsTab", Section = "SettingsSection")]
        [DataMember(Name = "COM")]
        public string Community { get; set; }

        /// <summary>
        /// Required, yet the constructor sets it to an empty string, which the default Required
        /// check rejects, so callers must supply a real description before validation passes.
        /// </summary>
        [DataMember(Name = "DE")]
        [Required]
        [DataType("StringLengthLong")]
        public string Description { get; set; }

        /// <summary>
        /// Same Required-versus-empty-default rule as Description applies here.
        /// </summary>
        [DataMember(Name = "DN")]
        [Required]
        public string DisplayName { get; set; }

        /// <summary>
        /// Range(1, 60) bounds the value; the constructor default of 10 falls inside it, and
        /// Examples entries 7 and 8 rely on that default because they leave it unset.
        /// </summary>
        [DataMember(Name = "TO")]
        [Location(Ordinal = 3, Tab = "SettingsTab", Section = "SettingsSection")]
        [Range(1, 60)]
        public short SNMPTimeout { get; set; }

        /// <summary>
        /// Chooses the data type of the computed result, which can differ from the raw SNMP type:
        /// entry 6 reads a String and reports a TimeSpan, entry 12 reads an Int64 and reports a
        /// ULong.
        /// </summary>
        [DataMember(Name = "RVT")]
        public DataFeedDefType ResultValueType { get; set; }

        /// <summary>
        /// Chooses how raw readings become the result: Simple for a single reading, Percentage for
        /// entries that also fill the second identifier, and Rate for counters paired with a
        /// RateUnit.
        /// </summary>
        [DataMember(Name = "RVO")]
        public ResultValueOperationEnum ResultValueOperation { get; set; }

        /// <summary>
        /// Format pattern for the result, such as "##0.00" or "N0" in the Examples; the constructor
        /// default is an empty string.
        /// </summary>
        [DataMember(Name = "FS")]
        public string FormatString { get; set; }

        /// <summary>
        /// Free-text unit label; the constructor sets it to an empty string so that it is never
        /// null on code-created instances.
        /// </summary>
        [DataMember(Name = "UM")]
        public string UnitOfMeasurement { get; set; }

        /// <summary>
        /// Defaults to none; the Rate entries in Examples set it to second.
        /// </summary>
        [DataMember(Name = "RU")]
        public RateUnitEnum RateUnit { get; set; }

        /// <summary>
        /// Integer factor defaulting to 0; entry 11 is the only Examples entry that sets it to
        /// anything else (-3), alongside a "KByte" unit.
        /// </summary>
        [DataMember(Name = "AF")]
        public int UnitAdjustmentFactor { get; set; }

        /// <summary>
        /// Stored as one long string under "Map" rather than as a structured collection, so its
        /// inner format is up to whatever consumes it.
        /// </summary>
        [DataMember(Name = "Map")]
        [DataType("StringLengthLong")]
        public string EnumMapping { get; set; }

        /// <summary>
        /// Defaults to false in the constructor, and every Examples entry keeps false.
        /// </summary>
        [DataMember(Name = "IDNA")]
        public bool IgnoreDataNotAvailable { get; set; }

        /// <summary>
        /// The four numeric thresholds are nullable so that a missing level disables that check
        /// instead of meaning 0. In the Examples, 5f and 20f convert implicitly from float to
        /// double without loss.
        /// </summary>
        [DataMember(Name = "WL1")]
        [Location(Ordinal = 1, Tab = "LevelsTab", Section = "LevelsSection")]
        public double? ValueTooLowWarningLevel { get; set; }

        /// <summary>
        /// Upper warning threshold; it is null in every Examples entry.
        /// </summary>
        [DataMember(Name = "WL2")]
        [Location(Ordinal = 2, Tab = "LevelsTab", Section = "LevelsSection")]
        public double? ValueTooHighWarningLevel { get; set; }

        /// <summary>
        /// Lower error threshold; the toner entries set it to 5, below their warning level of 20.
        /// </summary>
        [DataMember(Name = "EL1")]
        [Location(Ordinal = 3, Tab = "LevelsTab", Section = "LevelsSection")]
        public double? ValueTooLowErrorLevel { get; set; }

        /// <summary>
        /// Upper error threshold; it is null in every Examples entry.
        /// </summary>
        [DataMember(Name = "EL2")]
        [Location(Ordinal = 4, Tab = "LevelsTab", Section = "LevelsSection")]
        public double? ValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// Text-based warning levels are shown after the numeric levels, at position 5 on the
        /// levels tab.
        /// </summary>
        [DataMember(Name = "WLE")]
        [Location(Ordinal = 5, Tab = "LevelsTab", Section = "LevelsSection")]
        public string WarningLevelEnums { get; set; }

        /// <summary>
        /// Text-based error levels take the last slot, position 6, on the levels tab.
        /// </summary>
        [DataMember(Name = "ELE")]
        [Location(Ordinal = 6, Tab = "LevelsTab", Section = "LevelsSection")]
        public string ErrorLevelEnums { get; set; }

        /// <summary>
        /// Sets defaults for instances built in code. DataContractSerializer creates objects
        /// without running constructors, so values read back through it keep only what was
        /// serialized.
        /// </summary>
        public SNMPSensorDefinition()
        {
            // Empty strings instead of null, although both still fail the Required check until
            // they are filled in.
            this.Description = "";
            this.DisplayName = "";
            // SingleValue is the default read mode for the first identifier.
            this.SNMPOperation = SNMPOperationEnum.SingleValue;
            // Inside the Range(1, 60) limit. SNMPVersion, ObjectId and Community get no default
            // here.
            this.SNMPTimeout = 10;

            // Gives the second read mode the same default as the first.
            this.SecondSNMPOperation = SNMPOperationEnum.SingleValue;

            // A Double result with Simple operation is the baseline that the Examples override for
            // percentage, rate and time-span sensors.
            this.ResultValueType = DataFeedDefType.Double;
            this.ResultValueOperation = ResultValueOperationEnum.Simple;
            this.FormatString = "";
            this.UnitOfMeasurement = "";
            this.RateUnit = RateUnitEnum.none;
            // Together with RateUnit none, this leaves the result unscaled and not rate-based by
            // default.
            this.UnitAdjustmentFactor = 0;
            // The thresholds start null, so no level is checked until one is set; Examples entries
            // 6, 7 and 8 leave them untouched.
            this.ValueTooLowWarningLevel = null;
            this.ValueTooLowErrorLevel = null;
            this.ValueTooHighWarningLevel = null;
            this.ValueTooHighErrorLevel = null;
            // IgnoreDataNotAvailable starts false on code-created instances.
            this.IgnoreDataNotAvailable = false;
            // The only boolean default set to true.
            this.UseFullRange = true;
        }

        /// <summary>
        /// Static sample definitions keyed by a label whose number prefix fixes a readable order.
        /// Each tuple holds a device string, an empty second string in every entry, and the
        /// definition boxed as object.
        /// </summary>
        public static Dictionary<string, System.Tuple<string, string, object>> Examples
        {
            // Builds a new dictionary with new definitions on every read, so callers may change
            // what they get back without affecting later reads, at the cost of rebuilding all
            // twelve entries each time.
            get
            {
                // Each TypeName comes from Type.GetType(...).ToString(); for example,
                // "System.Int32" resolves to the Int32 type and prints back as "System.Int32".
                // Fields an entry leaves unset keep the constructor defaults, so entries 7 and 8
                // get SNMPTimeout 10 and entry 12 gets UnitAdjustmentFactor 0.
                return new Dictionary<string, System.Tuple<string, string, object>> {
                    { "1. Printer, Toner Black", new System.Tuple<string, string, object>(
                        "10.180.1.76",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.43.11.1.1.8",
                            Index = 0,
                            TypeName = System.Type.GetType("System.Int32").ToString(),
                            SecondObjectId = "1.3.6.1.2.1.43.11.1.1.9",
                            SecondIndex = 0,
                            SecondTypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 2,
                            SNMPTimeout = 30,
                            ResultValueType = DataFeedDefType.Float,
                            ResultValueOperation = ResultValueOperationEnum.Percentage,
                            FormatString = "##0.00",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = 5f,
                            ValueTooLowWarningLevel = 20f,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "2. Printer, Toner Cyan", new System.Tuple<string, string, object>(
                        "10.180.1.76",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.43.11.1.1.8",
                            Index = 1,
                            TypeName = System.Type.GetType("System.Int32").ToString(),
                            SecondObjectId = "1.3.6.1.2.1.43.11.1.1.9",
                            SecondIndex = 1,
                            SecondTypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 30,
                            ResultValueType = DataFeedDefType.Float,
                            ResultValueOperation = ResultValueOperationEnum.Percentage,
                            FormatString = "##0.00",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = 5f,
                            ValueTooLowWarningLevel = 20f,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "3. Printer, Toner Magenta", new System.Tuple<string, string, object>(
                        "10.180.1.76",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.43.11.1.1.8",
                            Index = 2,
                            TypeName = System.Type.GetType("System.Int32").ToString(),
                            SecondObjectId = "1.3.6.1.2.1.43.11.1.1.9",
                            SecondIndex = 2,
                            SecondTypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 30,
                            ResultValueType = DataFeedDefType.Float,
                            ResultValueOperation = ResultValueOperationEnum.Percentage,
                            FormatString = "##0.00",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = 5f,
                            ValueTooLowWarningLevel = 20f,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "4. Printer, Toner Yellow", new System.Tuple<string, string, object>(
                        "10.180.1.76",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.43.11.1.1.8",
                            Index = 3,
                            TypeName = System.Type.GetType("System.Int32").ToString(),
                            SecondObjectId = "1.3.6.1.2.1.43.11.1.1.9",
                            SecondIndex = 3,
                            SecondTypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 30,
                            ResultValueType = DataFeedDefType.Float,
                            ResultValueOperation = ResultValueOperationEnum.Percentage,
                            FormatString = "##0.00",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = 5f,
                            ValueTooLowWarningLevel = 20f,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "5. Nebula, #running processes", new System.Tuple<string, string, object>(
                        "server.example",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.25.1.6.0",
                            TypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 2,
                            SNMPTimeout = 3,

                            ResultValueType = DataFeedDefType.Double,
                            ResultValueOperation = ResultValueOperationEnum.Simple,
                            FormatString = "0",
                            UnitOfMeasurement = "",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = null,
                            ValueTooLowWarningLevel = null,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "6. Nebula, uptime", new System.Tuple<string, string, object>(
                        "server.example",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.25.1.1.0",
                            TypeName = System.Type.GetType("System.String").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 3,

                            FormatString = "",
                            ResultValueType = DataFeedDefType.TimeSpan,
                            ResultValueOperation = ResultValueOperationEnum.Simple,
                            UnitOfMeasurement = "",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "7. Cisco, received octets", new System.Tuple<string, string, object>(
                        "10.180.1.13",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.2.2.1.10",
                            Index = 0,
                            TypeName = System.Type.GetType("System.UInt32").ToString(),

                            SNMPVersion = 2,

                            ResultValueType = DataFeedDefType.UInteger,
                            ResultValueOperation = ResultValueOperationEnum.Rate,
                            UnitOfMeasurement = "Octets",
                            RateUnit = RateUnitEnum.second,
                            UnitAdjustmentFactor = 0,

                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "8. Cisco, total received octets", new System.Tuple<string, string, object>(
                        "10.180.1.13",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.2.2.1.10",
                            SNMPOperation = SNMPOperationEnum.TableSum,
                            Index = 0,
                            TypeName = System.Type.GetType("System.UInt32").ToString(),

                            SNMPVersion = 2,

                            ResultValueType = DataFeedDefType.UInteger,
                            ResultValueOperation = ResultValueOperationEnum.Rate,
                            UnitOfMeasurement = "Octets",
                            RateUnit = RateUnitEnum.second,
                            UnitAdjustmentFactor = 0,

                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "9. Printer, All toners %", new System.Tuple<string, string, object>(
                        "10.180.1.76",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.43.11.1.1.8",
                            SNMPOperation = SNMPOperationEnum.TableSum,
                            Index = 0,
                            TypeName = System.Type.GetType("System.Int32").ToString(),
                            SecondObjectId = "1.3.6.1.2.1.43.11.1.1.9",
                            SecondSNMPOperation = SNMPOperationEnum.TableSum,
                            SecondIndex = 0,
                            SecondTypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 3,
                            ResultValueType = DataFeedDefType.Float,
                            ResultValueOperation = ResultValueOperationEnum.Percentage,
                            FormatString = "##0.00",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = 5f,
                            ValueTooLowWarningLevel = 20f,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "10. MikroTik CPU Load", new System.Tuple<string, string, object>(
                        "10.180.1.1",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = "1.3.6.1.2.1.25.3.3.1.2.1",
                            SNMPOperation = SNMPOperationEnum.SingleValue,
                            TypeName = System.Type.GetType("System.Int32").ToString(),

                            SNMPVersion = 1,
                            SNMPTimeout = 3,

                            ResultValueType = DataFeedDefType.Double,
                            ResultValueOperation = ResultValueOperationEnum.Simple,
                            FormatString = "N0",
                            UnitOfMeasurement = "%",
                            RateUnit = RateUnitEnum.none,
                            UnitAdjustmentFactor = 0,
                            ValueTooLowErrorLevel = null,
                            ValueTooLowWarningLevel = null,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "11. MikroTik Received Bytes", new System.Tuple<string, string, object>(
                        "10.180.1.1",
                        "",
                        new SNMPSensorDefinition
                        {
                            Community = "public",
                            ObjectId = ".1.3.6.1.4.1.14988.1.1.14.1.1.31",
                            SNMPOperation = SNMPOperationEnum.SingleValue,
                            TypeName = System.Type.GetType("System.UInt64").ToString(),

                            SNMPVersion = 2,
                            SNMPTimeout = 3,

                            ResultValueType = DataFeedDefType.ULong,
                            ResultValueOperation = ResultValueOperationEnum.Rate,
                            FormatString = "N0",
                            UnitOfMeasurement = "KByte",
                            RateUnit = RateUnitEnum.second,
                            UnitAdjustmentFactor = -3,
                            ValueTooLowErrorLevel = null,
                            ValueTooLowWarningLevel = null,
                            ValueTooHighErrorLevel = null,
                            ValueTooHighWarningLevel = null,
                            IgnoreDataNotAvailable = false
                        } as object) },
                    { "12. HP Switch 2920", new System.Tuple<string, string, object>(
                        "10.184.6.17",
                        "",
                            new SNMPSensorDefinition
                            {
                                Community = "public",
                                ObjectId = "1.3.6.1.4.1.11.2.14.11.5.1.9.6.1.0 ",
                                SNMPOperation = SNMPOperationEnum.SingleValue,
                                TypeName = System.Type.GetType("System.Int64").ToString(),

                                SNMPVersion = 2,
                                SNMPTimeout = 3,

                                ResultValueType = DataFeedDefType.ULong,
                                ResultValueOperation = ResultValueOperationEnum.Simple,
                                FormatString = "N0",
                                UnitOfMeasurement = "%",
                                RateUnit = RateUnitEnum.none,
                                ValueTooLowErrorLevel = null,
                                ValueTooLowWarningLevel = null,
                                ValueTooHighErrorLevel = null,
                                ValueTooHighWarningLevel = null,
                                IgnoreDataNotAvailable = false
                            } as object
                        ) }				};
            }
        }
    }
}
