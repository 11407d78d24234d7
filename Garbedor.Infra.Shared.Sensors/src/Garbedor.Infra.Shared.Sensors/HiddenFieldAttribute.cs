/*
 * Marker attribute without members; applying it is its only signal.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class HiddenFieldAttribute : Attribute
    {
        public HiddenFieldAttribute()
        {
        }
    }
}
