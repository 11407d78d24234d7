/*
 * Holds the user-set configuration of one WMI sensor: the WQL query and namespace to run, which
 * property of the returned objects to read and how to reduce the rows (the examples use the VALUE,
 * PERCENT, COUNT and EXISTS modes), plus warning and error levels and the display settings of the
 * single data feed the sensor reports. Instances are serialized through data contracts under short
 * member names and read by WMISensorServer. The server copies Description, DisplayName,
 * ResultValueType, FormatString, UnitOfMeasurement, RateUnit and UnitAdjustmentFactor into the
 * feed definition, parses stored values with ResultValueType and formats the threshold levels into
 * log messages. The static Examples property supplies ready-made definitions for the four modes
 * named above.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.WMI
{
    /// <summary>
    /// The fixed Guid attribute gives the type an identifier that does not depend on its name;
    /// changing it gives the type a different identity for any code that reads the attribute.
    /// </summary>
    [Guid("a6460a49-b1e6-44be-9f03-1abd23eef407")]
    [DataContract]
    public class WMISensorDefinition : DefinitionBase
    {
        /// <summary>
        /// Each DataMember Name is the serialized key, so renaming a C# property is harmless, but
        /// changing a Name string breaks round-tripping with data written under the old key. The
        /// query is a WQL SELECT; the examples either name specific properties (FreeSpace,Size) or
        /// use *, with an optional WHERE clause to narrow the rows. The DataType strings here and
        /// on WMIScriptReplace are custom type names, not values of the DataType enum.
        /// </summary>
        [DataMember(Name = "WS")]
        [DataType("StringLengthLong")]
        public string WMIQuery { get; set; }

        /// <summary>
        /// None of the examples set this property, so it stays null in all of them.
        /// </summary>
        [DataMember(Name = "WSR")]
        [DataType("ContentUpdateWmi")]
        public string WMIScriptReplace { get; set; }

        /// <summary>
        /// Names the property read from the returned objects. Examples 7 to 9 leave it empty, while
        /// the VALUE and PERCENT examples name a property such as FreeSpace. When the server
        /// receives ValuePropertyNotFound, it quotes this text as a literal inside the LogEP
        /// message.
        /// </summary>
        [DataMember(Name = "WVP")]
        public string WMIValueProperty { get; set; }

        /// <summary>
        /// The mode is free text; the examples use upper-case VALUE, PERCENT, COUNT and EXISTS.
        /// Both PERCENT examples select two properties, FreeSpace and Size, and the server has a
        /// separate PercentQueryNotEnoughValues result code, which it logs as LogEN.
        /// </summary>
        [DataMember(Name = "WMO")]
        public string WMIMode { get; set; }

        /// <summary>
        /// Left null in every example except the cluster query, which targets root\mscluster; the
        /// verbatim string keeps the backslash literal.
        /// </summary>
        [DataMember(Name = "WNS")]
        public string WMINamespace { get; set; }

        /// <summary>
        /// A nullable System.Management authentication level; only the cluster example sets it, to
        /// PacketPrivacy, so in the other examples it stays null.
        /// </summary>
        [DataMember(Name = "WAL")]
        public AuthenticationLevel? WMIAuthenticationLevel { get; set; }

        /// <summary>
        /// Required together with DisplayName; the server copies both into the one data feed
        /// definition it publishes, so they label the feed wherever it is shown.
        /// </summary>
        [DataMember(Name = "DE")]
        [Required]
        public string Description { get; set; }

        [DataMember(Name = "DN")]
        [Required]
        public string DisplayName { get; set; }

        /// <summary>
        /// All four levels are nullable doubles, whatever the ResultValueType. When a threshold
        /// result code is logged, the server converts the matching level with Convert.ChangeType to
        /// the feed's applicable type. If that type is Int32, Convert rounds half to even, so a
        /// level of 90.5 is shown as 90 and 91.5 as 92. The examples leave the levels null or set
        /// them to Double.MinValue or MaxValue, except example 11, which uses a low warning of 1
        /// and a low error of 0.
        /// </summary>
        [DataMember(Name = "WL1")]
        public double? ValueTooLowWarningLevel { get; set; }

        [DataMember(Name = "WL2")]
        public double? ValueTooHighWarningLevel { get; set; }

        /// <summary>
        /// The error levels are reported with LogEL and LogEH and device log type 2, whereas the
        /// warning levels use LogWL and LogWH and type 1.
        /// </summary>
        [DataMember(Name = "EL1")]
        public double? ValueTooLowErrorLevel { get; set; }

        [DataMember(Name = "EL2")]
        public double? ValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// Set to true only in examples 10 and 11, the temperature probe and cluster node queries.
        /// </summary>
        [DataMember(Name = "IDNA")]
        public bool IgnoreWMIDataNotAvailable { get; set; }

        /// <summary>
        /// Drives both parsing and display: the server parses stored JSON readings with this type
        /// and derives from it the CLR type used to convert threshold levels. The examples use
        /// Decimal for percentages, Long for byte counts, Integer for counts and Float for
        /// processor load.
        /// </summary>
        [DataMember(Name = "RVT")]
        public DataFeedDefType ResultValueType { get; set; }

        /// <summary>
        /// Uses .NET custom numeric format syntax, under which "#,##0.00" renders 1234.5 as
        /// 1,234.50 in the invariant culture. The server passes it to LanguageTagHelper together
        /// with UnitOfMeasurement, RateUnit and UnitAdjustmentFactor whenever it renders a reading
        /// or a level.
        /// </summary>
        [DataMember(Name = "FS")]
        public string FormatString { get; set; }

        [DataMember(Name = "UM")]
        public string UnitOfMeasurement { get; set; }

        [DataMember(Name = "RU")]
        public RateUnitEnum RateUnit { get; set; }

        /// <summary>
        /// Zero in every example except example 2, which uses -3 with the unit "Byte". The server
        /// passes the factor unchanged both to the feed definition and to every value tag it
        /// builds.
        /// </summary>
        [DataMember(Name = "AF")]
        public int UnitAdjustmentFactor { get; set; }

        /// <summary>
        /// Builds a new dictionary on every get, so callers may change the returned definitions
        /// without affecting later reads, but each access allocates all eleven. Keys are labels
        /// prefixed with a sequence number; each value is a Tuple of two strings plus the
        /// definition, which is typed as object.
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                // Examples 1 and 3 pair PERCENT with a query that returns FreeSpace and Size.
                // Examples 7 and 8 count Win32_Process rows, example 9 applies EXISTS to a single
                // process name, and example 11 counts MSCluster_Node rows where State = 0, using
                // the mscluster namespace and packet privacy. No example sets Description or
                // DisplayName, although both are marked Required.
                return new Dictionary<string, Tuple<string, string, object>>
                {
                    { "1.  Free Space % on local machine", new Tuple<string,string,object>("", "@@AGENT", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT FreeSpace,Size FROM Win32_LogicalDisk WHERE NAME='C:'",
                        WMIValueProperty = "FreeSpace",
                        WMIMode = "PERCENT",
                        ValueTooLowWarningLevel = null,
                        ValueTooHighWarningLevel = null,
                        ValueTooLowErrorLevel = null,
                        ValueTooHighErrorLevel = null,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "%",
                        FormatString = "#,##0.00",
                        ResultValueType = DataFeedDefType.Decimal,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "2.  Free Space on Nebula", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT Name,FreeSpace FROM Win32_LogicalDisk WHERE NAME='C:'",
                        WMIValueProperty = "FreeSpace",
                        WMIMode = "VALUE",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "Byte",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Long,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = -3
                    })},
                    { "3.  Free Space % on Nebula", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT FreeSpace,Size FROM Win32_LogicalDisk WHERE NAME='C:'",
                        WMIValueProperty = "FreeSpace",
                        WMIMode = "PERCENT",
                        ValueTooLowWarningLevel = null,
                        ValueTooHighWarningLevel = null,
                        ValueTooLowErrorLevel = null,
                        ValueTooHighErrorLevel = null,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "%",
                        FormatString = "#,##0.00",
                        ResultValueType = DataFeedDefType.Decimal,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "4.  Free Physical Memory on Nebula", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT FreePhysicalMemory FROM Win32_OperatingSystem",
                        WMIValueProperty = "FreePhysicalMemory",
                        WMIMode = "VALUE",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        UnitOfMeasurement = "kByte",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Long,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0,
                        IgnoreWMIDataNotAvailable = false
                    }) },
                    { "5.  Free Space on local machine", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT Name,FreeSpace FROM Win32_LogicalDisk WHERE NAME='C:'",
                        WMIValueProperty = "FreeSpace",
                        WMIMode = "VALUE",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "Byte",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Long,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "6.  Processor / Processor % on local machine", new Tuple<string,string,object>("127.0.0.1", "@@AGENT", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT * FROM Win32_Processor",
                        WMIValueProperty = "LoadPercentage",
                        WMIMode = "VALUE",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable  = false,
                        UnitOfMeasurement = "%",
                        FormatString = "#,##0.00",
                        ResultValueType = DataFeedDefType.Float,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "7.  Processes / total count on Nebula", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT * FROM Win32_Process",
                        WMIValueProperty = "",
                        WMIMode = "COUNT",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Integer,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "8.  Processes / svchost.exe count on Nebula", new Tuple<string,string,object>("10.180.1.23", "perf", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT * FROM Win32_Process WHERE NAME='svchost.exe'",
                        WMIValueProperty = "",
                        WMIMode = "COUNT",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Integer,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "9.  Processes / notepad.exe is running?", new Tuple<string,string,object>("127.0.0.1", "@@AGENT", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT * FROM Win32_Process WHERE NAME='notepad.exe'",
                        WMIValueProperty = "",
                        WMIMode = "EXISTS",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = false,
                        UnitOfMeasurement = "",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Integer,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    }) },
                    { "10. local machine / Temperature", new Tuple<string,string,object>("127.0.0.1", "@@AGENT", new WMISensorDefinition
                    {
                        WMIQuery = "SELECT * FROM Win32_TemperatureProbe",
                        WMIValueProperty = "CurrentReading",
                        WMIMode = "VALUE",
                        ValueTooLowWarningLevel = Double.MinValue,
                        ValueTooHighWarningLevel = Double.MaxValue,
                        ValueTooLowErrorLevel = Double.MinValue,
                        ValueTooHighErrorLevel = Double.MaxValue,
                        IgnoreWMIDataNotAvailable = true,
                        UnitOfMeasurement = "",
                        FormatString = "#,##0",
                        ResultValueType = DataFeedDefType.Integer,
                        RateUnit = RateUnitEnum.none,
                        UnitAdjustmentFactor = 0
                    })},
                    { "11. SqlTestCluster - number of nodes with Up status", new Tuple<string,string,object>("10.180.1.83", "perf", new WMISensorDefinition
                    {                        
                       WMIQuery = "SELECT * FROM MSCluster_Node WHERE State = 0",
                       WMIValueProperty = "Name",
                       WMIMode = "COUNT",
                       ValueTooLowWarningLevel = 1,
                       ValueTooHighWarningLevel = Double.MaxValue,
                       ValueTooLowErrorLevel = 0,
                       ValueTooHighErrorLevel = Double.MaxValue,
                       IgnoreWMIDataNotAvailable = true,
                       UnitOfMeasurement = "",
                       FormatString = "#,##0",
                       ResultValueType = DataFeedDefType.Integer,
                       RateUnit = RateUnitEnum.none,
                       UnitAdjustmentFactor = 0,
                       WMIAuthenticationLevel = AuthenticationLevel.PacketPrivacy,
                       WMINamespace = @"root\mscluster"
                       
                    })}
                };
            }
        }
    }
}
