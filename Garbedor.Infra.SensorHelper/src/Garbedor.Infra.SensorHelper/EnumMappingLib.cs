/*
 * Parses mapping text such as "1:On, 0:Off" into an id-to-name dictionary and looks names up in
 * it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.SensorHelper
{
    public class EnumMappingLib
    {
        public static Dictionary<int, string> GetEnumMapping(string enumMappingString)
        {
            // Pairs are split on commas. A pair counts only if it splits on colons into exactly
            // two parts with an integer key, so "2:a:b" is skipped. A repeated id makes Add throw.
            var rows = enumMappingString.Split(new char[] { ','}, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            var items = new Dictionary<int, string>();

            foreach (var row in rows)
            {
                var rowArray = row.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();

                if (rowArray.Count == 2)
                {
                    if (int.TryParse(rowArray[0], out int id))
                    {
                        items.Add(id, rowArray[1].Trim());
                    }
                }
            }

            return items;

        }

        /// <summary>
        /// Reparses the mapping on each call. For "1:On, 0:Off", id 0 gives "Off" and an unmapped
        /// id such as 5 gives "5".
        /// </summary>
        public static string GetEnumValue(string mappingString, int id)
        {
            var mapping = GetEnumMapping(mappingString);

            if (mapping.ContainsKey(id))
            {
                return mapping[id];
            }
            else
            {
                return id.ToString();
            }
        }
    }
}
