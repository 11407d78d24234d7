/*
 * Polls a SQL database: MakeSample fills in the connection string, runs the configured statement,
 * turns the first row's columns into strings in field order and stores them as a Sample while
 * returning a status and snapshot. Device period results copy all stored samples, and storage
 * period results average them per field.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Garbedor.Infra.Sensor.Sql
{
    public class Sensor : SensorBase<SensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample>
    {
        /// <summary>
        /// Only one credential set is expected, and BuildConnectionString reads it at index 0.
        /// </summary>
        internal static int NumberOfCredentialSets
        {
            get { return 1; }
        }

        protected override int ExpectedNumberOfCredentialSets
        {
            get { return NumberOfCredentialSets; }
        }

        public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
        {
            //Use a status text of 'OK' for a valid sample. 
            List<string> values;
            Exception error = null;

            try
            {
                using (SqlConnection conn = new SqlConnection(BuildConnectionString()))
                {
                    conn.Open();
                    using (SqlCommand comm = new SqlCommand(_definition.SqlStatement, conn))
                    {
                        using (SqlDataReader reader = comm.ExecuteReader())
                        {
                            // Only the first row counts; a query with no rows leaves values null
                            // without an error.
                            if (reader.Read())
                            {
                                values = new List<string>();

                                foreach (DataField field in _definition.Fields)
                                {
                                    // Columns are looked up by field name; a missing column or a
                                    // failed conversion throws and is caught below as an error.
                                    SensorValue value = SensorValueFactory.Create(field.Type, reader[field.Name]);
                                    values.Add(value.ToString());
                                }
                            }
                            else
                            {
                                values = null;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                values = null;
                error = ex;
            }

            // No row and no exception gives an empty status and ErrorCode 0; an exception gives
            // "ERROR" with its HResult and message.
            if (values == null)
            {
                //No data, set status and snapshot accordingly
                status = error == null ? string.Empty : "ERROR";
                snapshot = new SensorSnapshot { ErrorCode = error?.HResult ?? 0, ErrorMessage = error?.Message };
            }
            else
            {
                //Collect status
                status = "OK";

                //Set values into snapshot
                snapshot = new SensorSnapshot
                {
                    Values = values
                };
            }

            //Now also add a basic sample
            Sample sample = new Sample
            {
                Status = status,
                Timestamp = NullableDateTime.UtcNow(localTimeOffset),
                Values = values ?? _definition.Fields.Select(f => (string)null).ToList(),
            };
            // A failed sample still gets one null per field, so its Values stays as long as Fields
            // and the per-index lookups in the period results stay in range.
            AddSample(sample);
        }

        /// <summary>
        /// ToList copies the state's samples, so samples added later don't change this result.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            //Result is simply a collection of all samples
            return new SensorResult
            {
                Samples = _state.Samples.ToList()
            };
        }

        protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            List<string> values = new List<string>();

            //Calculate average value for each column
            for (int i = 0; i < _definition.Fields.Count; i++)
            {
                DataField field = _definition.Fields[i];
                // Two fields and three samples, for example, give two averages, each over three
                // strings, in field order.
                values.Add(SensorValueFactory.Average(field.Type, samples.Select(s => s.Values[i]).ToList()));
            }

            return new StoragePeriodResult
            {
                Values = values
            };
        }

        private string BuildConnectionString()
        {
            // Replacement is ordinal and case-sensitive, so placeholders must be written exactly
            // as %DEVICE%, %USER% and %PASSWORD%.
            return _definition.ConnectionString.Replace("%DEVICE%", _deviceAddress)
                .Replace("%USER%", _credentials[0].Item1)
                .Replace("%PASSWORD%", _credentials[0].Item2);
        }
    }
}
