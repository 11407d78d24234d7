using System;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Holds the dependency list exactly as given; no splitting or validation happens here.
    /// </summary>
    public class DependenciesAttribute: Attribute
    {
        private string _dependencies;

        public DependenciesAttribute(string dependencies)
        {
            _dependencies = dependencies;
        }

        /// <summary>
        /// The dependencies are comma separated.
        /// </summary>
        /// <returns>The dependencies as a comma separated string.</returns>
        public override string ToString()
        {
            // Callers split on commas themselves.
            return _dependencies;
        }
    }
}
