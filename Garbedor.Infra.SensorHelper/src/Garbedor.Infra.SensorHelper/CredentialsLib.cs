/*
 * Pads or trims a list of credential pairs to an exact count, filling missing slots with empty
 * user and password pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.SensorHelper
{
    public class CredentialsLib
    {
        internal static List<Tuple<string, string>> NormalizeNumberOfCredentials(List<Tuple<string, string>> credentials, int expectedNumber)
        {
            // A null list gives only empty pairs. Extra entries are dropped: three entries with
            // expectedNumber 2 keep the first two.
            var _credentials = credentials == null ? new List<Tuple<string, string>>() : credentials.Take(expectedNumber).ToList();

            while (_credentials.Count < expectedNumber)
            {
                _credentials.Add(new Tuple<string, string>(string.Empty, string.Empty));
            }

            return _credentials;
        }
    }
}
