/*
 * Configuration of one XPath sensor: the URL to fetch, the XPath expression, the value type the
 * result is converted to, display and formatting settings for its single data feed, four optional
 * levels, and whether missing data is reported. The constructor sets defaults, and Examples
 * supplies ready-made definitions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Garbedor.Infra.Shared;
using System.ComponentModel.DataAnnotations;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    [Guid("8924B567-2DFA-4145-96E3-BEA9402DB406")]
    [DataContract]
    public class XPathSensorDefinition : DefinitionBase
    {
        /// <summary>
        /// Validation requires URL, XPathExpression and DisplayName. The short DataMember names
        /// form the serialized contract, so changing a Name changes which stored data maps to the
        /// property.
        /// </summary>
        [Required]
        [DataMember(Name = "U")]
        public string URL { get; set; }

        [Required]
        [DataMember(Name = "X")]
        public string XPathExpression { get; set; }

        /// <summary>
        /// Sets both the conversion type in the sensor and the SensorValue type on the server; it
        /// defaults to Double.
        /// </summary>
        [DataMember(Name = "RVT")]
        public DataFeedDefType ResultValueType { get; set; }

        [DataMember(Name = "DN")]
        [Required]
        public string DisplayName { get; set; }

        [DataMember(Name = "FS")]
        public string FormatString { get; set; }

        [DataMember(Name = "UM")]
        public string UnitOfMeasurement { get; set; }

        [DataMember(Name = "RU")]
        public RateUnitEnum RateUnit { get; set; }

        /// <summary>
        /// Passed unchanged into the data feed definition and into the formatting of value tags.
        /// </summary>
        [DataMember(Name = "AF")]
        public int UnitAdjustmentFactor { get; set; }

        /// <summary>
        /// The four levels are compared with the converted value, and null disables a check.
        /// Location places them in order 2 to 5 within the levels section of the settings tab.
        /// </summary>
        [DataMember(Name = "WL1")]
        [Location(Ordinal = 2, Tab = "SettingsTab", Section = "LevelsSection")]
        public double? ValueTooLowWarningLevel { get; set; }

        [DataMember(Name = "WL2")]
        [Location(Ordinal = 3, Tab = "SettingsTab", Section = "LevelsSection")]
        public double? ValueTooHighWarningLevel { get; set; }

        [DataMember(Name = "EL1")]
        [Location(Ordinal = 4, Tab = "SettingsTab", Section = "LevelsSection")]
        public double? ValueTooLowErrorLevel { get; set; }

        [DataMember(Name = "EL2")]
        [Location(Ordinal = 5, Tab = "SettingsTab", Section = "LevelsSection")]
        public double? ValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// When true, HTTP failures, empty bodies and exceptions all report OK without adding a
        /// sample.
        /// </summary>
        [DataMember(Name = "IDNA")]
        public bool IgnoreDataNotAvailable { get; set; }

        /// <summary>
        /// Defaults leave the value type as Double, the text settings empty, the adjustment factor
        /// at zero and every level unset.
        /// </summary>
        public XPathSensorDefinition()
        {
            ResultValueType = DataFeedDefType.Double;
            DisplayName = "";
            FormatString = "";
            UnitOfMeasurement = "";
            RateUnit = RateUnitEnum.none;
            UnitAdjustmentFactor = 0;
            // levels
            ValueTooLowWarningLevel = null;
            ValueTooLowErrorLevel = null;
            ValueTooHighWarningLevel = null;
            ValueTooHighErrorLevel = null;
            IgnoreDataNotAvailable = false;
        }


        /// <summary>
        /// Each access builds a new dictionary keyed by example name, so callers cannot alter one
        /// another's copy. Each tuple holds a host name, an empty string and a definition.
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                // In the second example the error levels lie outside the warning levels: 24 gives
                // ValueTooHighWarning, 26 trips both high checks and ends as ValueTooHighError,
                // and 16 gives ValueTooLowWarning. The third example uses Decimal.
                return new Dictionary<string, Tuple<string, string, object>>
                {
                    {
                        "Weather service",
                        new Tuple<string, string, object>(
                            "weather.service.msn.com", "",
                            new XPathSensorDefinition()
                            {
                                URL = "http://weather.service.msn.com/data.aspx?src=Windows7&wealocations=wc:NLXX0013&weadegreetype=C&culture=en-US",
                                XPathExpression = "//current/@temperature",
                                ResultValueType = DataFeedDefType.Double,
                                FormatString = "0",
                                UnitOfMeasurement = "degC",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0
                            })
                    },
                    {
                        "Weather service + warnings",
                        new Tuple<string, string, object>(
                            "weather.service.msn.com", "",
                            new XPathSensorDefinition()
                            {
                                URL = "http://weather.service.msn.com/data.aspx?src=Windows7&wealocations=wc:NLXX0013&weadegreetype=C&culture=en-US",
                                XPathExpression = "//current/@temperature",
                                ResultValueType = DataFeedDefType.Double,
                                FormatString = "0",
                                UnitOfMeasurement = "degC",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0,
                                ValueTooLowWarningLevel = 18d,
                                ValueTooLowErrorLevel = 15d,
                                ValueTooHighWarningLevel = 23d,
                                ValueTooHighErrorLevel = 25d
                            })
                    },
                    {
                        "Gold price",
                        new Tuple<string, string, object>(
                            "www.xmlcharts.com", "",
                            new XPathSensorDefinition()
                            {
                                URL = "http://www.xmlcharts.com/cache/precious-metals.xml",
                                XPathExpression = "//pricelist[@currency='usd']/price[@commodity='gold']/text()",
                                ResultValueType = DataFeedDefType.Decimal,
                                FormatString = ",#.00",
                                UnitOfMeasurement = "usd",
                                RateUnit = RateUnitEnum.none,
                                UnitAdjustmentFactor = 0,
                                IgnoreDataNotAvailable = false
                            })
                    }
                };
            }
        }

    }
}
