/*
 * Marker attribute with no members, so only its presence on a target carries information.
 */
using System;

namespace Garbedor.Infra.Shared
{
    public class BlobAttribute : Attribute
    {
        public BlobAttribute()
        {
        }
    }
}
