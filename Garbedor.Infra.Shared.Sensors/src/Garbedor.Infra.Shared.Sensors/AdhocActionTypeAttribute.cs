using System;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Marker attribute holding a name and a GUID string, both stored verbatim and exposed only
    /// through ToString.
    /// </summary>
    public class AdhocActionTypeAttribute : Attribute
    {
        private string _name;
        private string _adhocActionTypeGuid;

        public AdhocActionTypeAttribute(string name, string adhocActionTypeGuid)
        {
            _name = name;
            _adhocActionTypeGuid = adhocActionTypeGuid;
        }

        /// <summary>
        /// If name and GUID are combined they are comma separated.
        /// </summary>
        /// <returns>Comma separated string of name and GUID.</returns>
        public override string ToString()
        {
            // A name containing a comma makes this string ambiguous to split back into name and
            // GUID.
            return _name + "," + _adhocActionTypeGuid;
        }
    }
}
