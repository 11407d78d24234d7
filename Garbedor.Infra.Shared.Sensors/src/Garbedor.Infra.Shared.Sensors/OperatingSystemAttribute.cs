using System;

namespace Garbedor.Infra.Shared
{
    public class OperatingSystemAttribute : Attribute
    {
        private string _operatingSystems;

        /// <summary>
        /// The string is kept unparsed; readers interpret its format.
        /// </summary>
        public OperatingSystemAttribute(string operatingSystems)
        {
            _operatingSystems = operatingSystems;
        }

        public override string ToString()
        {
            return _operatingSystems;
        }
    }
}
