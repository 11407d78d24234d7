/*
 * Configures one SQL sensor: a connection string with placeholders, the query to run and the
 * ordered list of fields to read from its first row, plus a set of ready-made example definitions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Sql
{
    // Guid to distinguish the server side sensor. MUST be different for every sensor!!!
    [Guid("4bc9d6c7-697d-459b-9f50-c4e083c2fc58")]
    [DataContract]
    public class SensorDefinition : DefinitionBase
    {
        //NOTE: IMPORTANT: MUST NOT contain passwords or any other secrets!
        [DataMember(Name = "CS")]
        public string ConnectionString
        {
            // Filled in by Sensor.BuildConnectionString, which replaces %DEVICE%, %USER% and
            // %PASSWORD% before each connection.
            get;
            set;
        }

        /// <summary>
        /// Run as-is with ExecuteReader; its column names or aliases must match the Name of each
        /// DataField.
        /// </summary>
        [DataMember(Name = "Sql")]
        public string SqlStatement
        {
            get;
            set;
        }

        /// <summary>
        /// List order sets each field's feed ID, starting at 0, and the position of its value in
        /// every Sample and snapshot.
        /// </summary>
        [DataMember(Name = "F")]
        public List<DataField> Fields
        {
            get;
            set;
        }

        /// <summary>
        /// Built anew on each get; each key is a description and each tuple holds a device type, a
        /// connection type and a SensorDefinition whose field names match the aliases used in its
        /// query.
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                return new Dictionary<string, Tuple<string, string, object>>
                {
                    {"Number of devices in DEV database", new Tuple<string, string, object>(
                        //Device type
                        "NUKA",
                        //Device connection type
                        "MSSQL",
                        //Configuration object
                        new SensorDefinition
                        {
                            ConnectionString = "Data Source=%DEVICE%;Initial Catalog=GarbedorDev;Persist Security Info=True;User ID=%USER%;Password=%PASSWORD%",
                            Fields = new List<DataField>()
                            {
                                new DataField() { Name = "count", Type = DataFeedDefType.Integer }
                            },
                            SqlStatement = "select count(*) as count from device"
                        })},
                    {"Total hours from Jan 1, 2013", new Tuple<string, string, object>(
                        //Device type
                        "Bajor",
                        //Device connection type
                        "MSSQL",
                        //Configuration object
                        new SensorDefinition
                        {
                            ConnectionString = "Data Source=%DEVICE%;Initial Catalog=GarbedorHours;Persist Security Info=True;User ID=%USER%;Password=%PASSWORD%",
                            Fields = new List<DataField>()
                            {
                                new DataField() { Name = "totalhours", Type = DataFeedDefType.Double }
                            },
                            SqlStatement = "select sum(chours) as totalhours from vhourentry where dtDate >= '20130101'"
                        })}
                };
            }
        }
    }
}
