/*
 * Attribute carrying an ordinal, tab and section, all set through named arguments because the
 * constructor takes none.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class LocationAttribute : Attribute
    {
        public int Ordinal { get; set; }
        public string Tab { get; set; }
        public string Section { get; set; }

        public LocationAttribute()
        {
        }
    }
}
