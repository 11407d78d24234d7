/*
 * Holds the serialisable settings of a connection sensor: target port, protocol, timeout, retry
 * limit, and four optional thresholds. MakeSample uses these thresholds to downgrade a successful
 * connection to WARNING or ERROR. Data members use short serialised names, and Range attributes
 * give the accepted bounds for port (0–65535), timeout (0–60000 ms) and retries (0–10).
 * ConnectType is the stored protocol number, and FriendlyConnectType is its enum view. Examples
 * supplies ready-made configurations for the device creation form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Connect
{
    /// <summary>
    /// Only members marked DataMember are serialised. FriendlyConnectType is not stored itself; it
    /// is derived from ConnectType.
    /// </summary>
    [Guid("31F8F2B7-41EF-4DB2-8B8D-3944A7322C89")]
    [DataContract]
    public class ConnectSensorDefinition : DefinitionBase
    {
        /// <summary>
        /// TCP or UDP port number
        /// </summary>
        [DataMember(Name = "P")]
        [Range(0, 65535)]
        public int Port { get; set; }

        /// <summary>
        /// The numeric values match the stored ConnectType numbers that MakeSample compares
        /// against.
        /// </summary>
        public enum ConnectTypeEnum
        {
            Tcp = 0,
            Udp = 1
        }

        /// <summary>
        /// Marked HideInEditor, so FriendlyConnectType is the editable view. MakeSample treats 0 as
        /// TCP and every other value as UDP.
        /// </summary>
        [DataMember(Name = "Y")]
        [HideInEditor]
        public int ConnectType { get; set; }

        /// <summary>
        /// Any stored value other than 0 reads as Udp, and the setter writes only 0 or 1, so a
        /// stored 5 reads as Udp and is saved back as 1.
        /// </summary>
        public ConnectTypeEnum FriendlyConnectType
        {
            get
            {
                return ConnectType == 0 ? ConnectTypeEnum.Tcp : ConnectTypeEnum.Udp;
            }
            set
            {
                if (value == ConnectTypeEnum.Tcp)
                {
                    ConnectType = 0;
                }
                else
                {
                    ConnectType = 1;
                }
            }
        }

        /// <summary>
        /// Timeout in milliseconds
        /// </summary>
        [DataMember(Name = "T")]
        [Range(0, 60000)]   // 0 - 1 min
        [SensorValueLimitedBy("SampleFrequency", 1.0)]
        public int Timeout { get; set; }

        /// <summary>
        /// The maximum number of retries the sensor will do.  This defaults to 0.
        /// </summary>
        [DataMember(Name = "MR")]
        [Range(0, 10)]
        public int MaxRetries { get; set; }

        /// <summary>
        /// Retry count (attempts beyond the first) at or above which a success becomes WARNING
        /// 10010; null or 0 disables it. With MaxRetries 3 and level 2, success on the third or
        /// fourth attempt warns.
        /// </summary>
        [DataMember(Name = "WL1")]
        public int? RetryWarningLevel { get; set; }

        /// <summary>
        /// Connection time in ms at or above which a success becomes WARNING 10011. It is checked
        /// after the retry warning and overrides it.
        /// </summary>
        [DataMember(Name = "WL2")]
        public int? ConnectionTimeWarningLevel { get; set; }

        /// <summary>
        /// Retry count that turns a success into ERROR 10012. It is checked after both warnings and
        /// replaces them.
        /// </summary>
        [DataMember(Name = "EL1")]
        public int? RetryErrorLevel { get; set; }

        /// <summary>
        /// Connection time in ms that turns a success into ERROR 10013. It is checked last, so it
        /// wins over every other threshold.
        /// </summary>
        [DataMember(Name = "EL2")]
        public int? ConnectionTimeErrorLevel { get; set; }

        /// <summary>
        /// All four thresholds start as null, so a definition without them reports only the
        /// connection outcome.
        /// </summary>
        public ConnectSensorDefinition()
        {
            RetryWarningLevel = null;
            ConnectionTimeWarningLevel = null;
            RetryErrorLevel = null;
            ConnectionTimeErrorLevel = null;
        }

        /// <summary>
        /// For the new device creation form, a set of examples, keyed by example title.  Tuples are (Server address, empty string, starting valid configuration).
        /// </summary>
        public static Dictionary<string, Tuple<string, string, Object>> Examples
        {
            // Each read builds a new dictionary and new definitions, so changing a returned
            // example does not affect later reads. Titles must stay unique, because the collection
            // initializer throws on a duplicate key.
            get
            {
                return new Dictionary<string, Tuple<string, string, Object>>
                {
                    {
                        "Example 1 / 10.180.1.10:80 OK", Tuple.Create("10.180.1.10", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            // With MaxRetries 3 and RetryWarningLevel 2, a success that needed two
                            // retries reports WARNING 10010. A connection taking 2000 ms or more
                            // reports WARNING 10011.
                            Port = 80,
                            ConnectType = 0,
                            Timeout = 5000,
                            MaxRetries = 3,
                            RetryWarningLevel = 2,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                    {
                        "Example 2 / lab-server.example:80 ", Tuple.Create("lab-server.example", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            // RetryWarningLevel is not set here, so it keeps the constructor's
                            // null and retries never warn.
                            Port = 80,
                            ConnectType = 0,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                    {
                        "Example 3 / lab-server.example:81 should be ERROR", Tuple.Create("lab-server.example", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            Port = 81,
                            ConnectType = 0,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                    {
                        "Example 4 / remote-site.example:80 should be OK", Tuple.Create("remote-site.example", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            ConnectType = 0,
                            Port = 80,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                    {
                        "Example 5 / remote-site.example:80 TimeoutWarning=20ms should be WARNING", Tuple.Create("remote-site.example", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            // With a 20 ms time warning level, any successful connection taking 20
                            // ms or more reports WARNING 10011.
                            Port = 80,
                            ConnectType = 0,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 20,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                        {
                        "Example 6 / 10.180.1.75:166 UDP HP Printer OK when ON", Tuple.Create("10.180.1.75", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            // ConnectType 1 selects the UDP test, where an ICMP port-unreachable
                            // answer also counts as OK.
                            Port = 161,
                            ConnectType = 1,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                    ,
                        {
                        "Example 7 / 10.180.1.252:166 UDP should be error", Tuple.Create("10.180.1.76", "", (Object) 
                        new ConnectSensorDefinition()
                        {
                            Port = 161,
                            ConnectType = 1,
                            Timeout = 5000,
                            MaxRetries = 3,
                            ConnectionTimeWarningLevel = 2000,
                            RetryErrorLevel = null,
                            ConnectionTimeErrorLevel = null
                        })
                    }
                };
            }
        }
    }
}
