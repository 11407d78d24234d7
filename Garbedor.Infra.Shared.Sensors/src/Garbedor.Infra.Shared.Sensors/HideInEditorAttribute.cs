/*
 * Marker attribute with no data; whether it is applied is all it conveys.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class HideInEditorAttribute : Attribute
    {
        public HideInEditorAttribute()
        {
        }
    }
}
