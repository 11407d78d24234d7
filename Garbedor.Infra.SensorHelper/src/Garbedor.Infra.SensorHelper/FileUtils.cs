/*
 * Reports whether a path contains * or ? wildcards; a blank path has none.
 */
using System;

namespace Garbedor.Infra.SensorHelper
{
    public class FileUtils
    {
        public static bool HasWildCards(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return path.IndexOfAny(new char[] { '*', '?' }) > -1;
        }
    }
}
